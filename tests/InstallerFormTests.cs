/*
 * These tests run InstallerForm on an STA thread with its own message loop, as Main runs it. A
 * timer checks the button until its text reads Close, records the status line and clicks the
 * button, which closes the window and ends the thread. The test then reads the form's Result.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

public class InstallerFormTests {
    [Fact]
    public void TheWindowInstallsARelease() {
        using (var site = new Site()) {
            string files = site.Files("1.0.0");
            site.Publish(files, "1.0.0");
            string shown;
            Assert.Equal(0, Show(site, false, out shown));
            Assert.Equal("Layered Human 1.0.0 is installed.", shown);
            Site.AssertInstalled(site.App, files);
        }
    }

    [Fact]
    public void ItsButtonCancelsTheInstall() {
        using (var site = new Site()) {
            site.Publish(site.Files("1.0.0"), "1.0.0");
            string shown;
            Assert.Equal(1, Show(site, true, out shown));
            Assert.StartsWith("Installation was cancelled.", shown);
            Assert.False(Directory.Exists(site.App));
        }
    }

    /// <summary>
    /// Runs the window as Main does, clicking its button as soon as it shows when asked to cancel,
    /// and Close once it offers that. Returns its Result and the status line it ended with.
    /// </summary>
    static int Show(Site site, bool cancel, out string shown) {
        // The window installs inside this process, so the server's origin is set in this process's
        // environment and not on a started program.
        Environment.SetEnvironmentVariable("INSTALLER_ORIGIN", site.Origin);
        InstallerForm form = null;
        string text = null;
        var thread = new Thread(delegate() {
            form = new InstallerForm(site.App, site.Channel, false);
            Button button = form.Controls.OfType<Button>().Single();
            Label status = form.Controls.OfType<Label>().Single();
            // The form's constructor subscribes to Shown first, so Start has already set running
            // when this click arrives, and the click cancels the install.
            if (cancel) form.Shown += delegate { button.PerformClick(); };
            var timer = new System.Windows.Forms.Timer();
            timer.Interval = 100;
            timer.Tick += delegate {
                // The timer fires every 100 ms, and the button reads Close only after Finished has
                // run.
                if (button.Text != "Close") return;
                timer.Stop();
                text = status.Text;
                // running is false by now, so the click closes the form, which ends
                // Application.Run and the thread.
                button.PerformClick();
            };
            timer.Start();
            Application.Run(form);
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        // The test waits at most 120000 ms, two minutes, for the window to close.
        Assert.True(thread.Join(120000), "The window did not close.");
        shown = text;
        return form.Result;
    }
}
