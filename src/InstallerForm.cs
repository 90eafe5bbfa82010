using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

/// <summary>
/// The install window: a status line, a progress bar and one button that cancels the install
/// while it runs and closes the window once it has ended.
/// </summary>
internal class InstallerForm : Form {
    readonly string destination;
    readonly string channelUrl;
    readonly bool register;
    readonly Label status = new Label();
    readonly ProgressBar bar = new ProgressBar();
    readonly Button button = new Button();
    volatile bool running, cancel;
    bool closeWhenDone;
    // The exit code of the run, as in --status mode: 0 when installed, 1 otherwise.
    public int Result = 1;

    public InstallerForm(string destination, string channelUrl, bool register) {
        this.destination = destination;
        this.channelUrl = channelUrl;
        this.register = register;
        Text = Program.Title;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(460, 130);
        status.SetBounds(16, 16, 428, 40);
        bar.SetBounds(16, 60, 428, 20);
        bar.Maximum = 1000;
        button.SetBounds(354, 92, 90, 26);
        button.Text = "Cancel";
        button.Click += delegate {
            if (running) { cancel = true; status.Text = "Cancelling..."; } else Close();
        };
        // Closing the window while the install runs cancels it. The window closes once the
        // installer has stopped, so it never leaves a download running behind it.
        FormClosing += delegate(object sender, FormClosingEventArgs e) {
            if (!running) return;
            cancel = true;
            closeWhenDone = true;
            e.Cancel = true;
        };
        Controls.Add(status);
        Controls.Add(bar);
        Controls.Add(button);
        Shown += delegate { Start(); };
    }

    void Start() {
        running = true;
        // The install runs on its own thread so the window stays responsive.
        var worker = new Thread(delegate() {
            int result = 1;
            string message;
            try {
                var installer = new Installer(destination, channelUrl, register,
                    delegate { return cancel; }, Progressed);
                installer.Run();
                message = Program.AppName + " " + installer.InstalledVersion + " is installed.";
                result = 0;
            } catch (Exception error) {
                message = error.Message;
            }
            BeginInvoke((MethodInvoker)delegate { Finished(result, message); });
        });
        // Registering creates shortcuts through COM, which wants a single-threaded apartment.
        worker.SetApartmentState(ApartmentState.STA);
        worker.IsBackground = true;
        worker.Start();
    }

    // Called from the download threads, so the change is handed to the window's thread.
    void Progressed(long done, long total, string message) {
        BeginInvoke((MethodInvoker)delegate {
            if (message != null) status.Text = message;
            if (total > 0) bar.Value = (int)Math.Min(bar.Maximum, done * bar.Maximum / total);
        });
    }

    void Finished(int result, string message) {
        running = false;
        Result = result;
        status.Text = message;
        if (result == 0) bar.Value = bar.Maximum;
        button.Text = "Close";
        if (closeWhenDone) Close();
    }
}
