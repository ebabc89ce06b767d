/*
 * Hosts a single-instance Windows Forms window that shows a fixed website inside a WebView2
 * control and can keep running in the notification area after its window is closed. Main either
 * runs a self-check of installed files and embedded scripts, or takes a named mutex. A second
 * launch only signals a named auto-reset event and exits, while the first instance waits on that
 * event from the thread pool and restores its window. After the form is first shown, OpenDrawing
 * creates the browser environment, injects two embedded scripts and restricts navigation to one
 * HTTPS site section. Only after that succeeds does it show the tray icon, and closing then hides
 * the window instead of ending the program.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

internal sealed class DrawingWindow : Form
{
    private const string Product = "LandaNex Alüminyum Doğrama Çizim Programı";
    private const string Home = "https://www.landanex.com/aluminyum-cizim/";
    private const string RuntimeDownload = "https://developer.microsoft.com/microsoft-edge/webview2/#download";
    /// <summary>
    /// The Local\ prefix scopes the mutex and the event to the current session, so each session
    /// gets its own instance.
    /// </summary>
    private const string InstanceName = @"Local\LandaNex.AluminyumCizim.Musteri";
    private readonly WebView2 browser = new WebView2 { Dock = DockStyle.Fill };
    private readonly NotifyIcon tray;
    private readonly EventWaitHandle activation;
    private RegisteredWaitHandle activationWait;
    /// <summary>
    /// Set only by Quit; it separates a real exit from a user close that should just hide the
    /// window, and stops RestoreDrawing showing a form that is closing.
    /// </summary>
    private bool exiting;
    /// <summary>
    /// Guards against releasing the tray resources twice when Dispose is called more than once.
    /// </summary>
    private bool disposedResources;

    private DrawingWindow(EventWaitHandle activationEvent)
    {
        activation = activationEvent;
        Text = Product;
        Width = 1280;
        Height = 800;
        MinimumSize = new Size(620, 460);
        StartPosition = FormStartPosition.CenterScreen;
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath) ?? SystemIcons.Application;
        Controls.Add(browser);

        ContextMenuStrip menu = new ContextMenuStrip();
        menu.Items.Add("Çizim programını aç", null, (sender, args) => RestoreDrawing());
        menu.Items.Add("Çıkış", null, (sender, args) => Quit());
        tray = new NotifyIcon
        {
            Text = "LandaNex Alüminyum Çizim",
            Icon = Icon,
            ContextMenuStrip = menu
        };
        tray.DoubleClick += (sender, args) => RestoreDrawing();
        Shown += OpenDrawing;
    }

    [STAThread]
    private static int Main(string[] args)
    {
        // Self-check mode for an installer. Exit code 2 means a WebView2 assembly or its loader is
        // missing beside the executable, 3 means an embedded script resource is missing, and 0
        // means everything was found.
        if (args.Length == 1 && args[0] == "--kurulum-kontrol")
        {
            string directory = AppDomain.CurrentDomain.BaseDirectory;
            foreach (string fileName in new[] { "Microsoft.Web.WebView2.Core.dll", "Microsoft.Web.WebView2.WinForms.dll", "WebView2Loader.dll" })
            {
                if (!File.Exists(Path.Combine(directory, fileName))) return 2;
            }
            foreach (string resource in new[] { "ResponsiveWindow", "StartupCanvas" })
            {
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("LandaNex." + resource + ".js"))
                {
                    if (stream == null) return 3;
                }
            }
            return 0;
        }
        // Any other argument list is rejected with code 2 without starting the UI.
        if (args.Length != 0) return 2;

        try
        {
            using (Mutex instance = new Mutex(false, InstanceName))
            using (EventWaitHandle activate = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\LandaNex.AluminyumCizim.Musteri.Open"))
            {
                bool first;
                // WaitOne(0) tries once without blocking; a mutex abandoned by a crashed instance
                // still grants ownership, so it counts as first.
                try { first = instance.WaitOne(0); }
                catch (AbandonedMutexException) { first = true; }
                if (!first)
                {
                    // Wakes the running instance's registered wait, which brings its window
                    // forward; this process then exits with 0.
                    activate.Set();
                    return 0;
                }
                // The mutex is released in the finally on the same thread that took it, and only
                // after the message loop ends.
                try
                {
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                    using (DrawingWindow window = new DrawingWindow(activate))
                    {
                        Application.Run(window);
                    }
                }
                finally { instance.ReleaseMutex(); }
            }
            return 0;
        }
        catch (Exception)
        {
            // Any exception, including one from creating the mutex or event, ends with an error
            // box and exit code 1.
            MessageBox.Show("Çizim programı başlatılamadı. Windows kurulum dosyasını yeniden çalıştırın.", Product, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }

    private async void OpenDrawing(object sender, EventArgs args)
    {
        // The callback runs on a thread-pool thread every time the event is set, with no timeout,
        // so it marshals RestoreDrawing to the UI thread with BeginInvoke. Because the event is
        // auto-reset, a signal sent before this registration stays set and is handled once. The
        // checks and the caught exception cover a form whose handle is already gone.
        activationWait = ThreadPool.RegisterWaitForSingleObject(activation, (state, timedOut) =>
        {
            try { if (!IsDisposed && IsHandleCreated) BeginInvoke((MethodInvoker)RestoreDrawing); }
            catch (InvalidOperationException) { }
        }, null, Timeout.Infinite, false);
        try
        {
            // Throws WebView2RuntimeNotFoundException when no runtime is installed, sending
            // control to the first catch before any environment is created.
            CoreWebView2Environment.GetAvailableBrowserVersionString();

            // The browser profile lives under the user's local application data, so it persists
            // between runs.
            string userFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "LandaNex", "AluminyumCizim");
            CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(null, userFolder);
            await browser.EnsureCoreWebView2Async(environment);
            // The scripts are registered before the first Navigate, so they run on every document,
            // the first page included. A missing resource gives a null stream, StreamReader
            // throws, and control reaches the general catch.
            foreach (string resource in new[] { "ResponsiveWindow", "StartupCanvas" })
            {
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("LandaNex." + resource + ".js"))
                using (StreamReader reader = new StreamReader(stream))
                {
                    await browser.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(reader.ReadToEnd());
                }
            }
            browser.CoreWebView2.Settings.UserAgent += " LandaNexAluminyum/1.0";
            // Cancels any navigation outside the allowed section. Only user-initiated ones are
            // passed to the system browser, so redirects started by script are dropped silently.
            browser.CoreWebView2.NavigationStarting += (host, navigation) =>
            {
                if (!IsDrawing(navigation.Uri))
                {
                    navigation.Cancel = true;
                    if (navigation.IsUserInitiated) OpenExternal(navigation.Uri);
                }
            };
            // Popups never open a second window. Allowed targets replace the current page, and
            // other targets go to the system browser only if the user started them.
            browser.CoreWebView2.NewWindowRequested += (host, request) =>
            {
                request.Handled = true;
                if (IsDrawing(request.Uri)) browser.CoreWebView2.Navigate(request.Uri);
                else if (request.IsUserInitiated) OpenExternal(request.Uri);
            };
            browser.CoreWebView2.Navigate(Home);
            // A visible tray icon is what turns a close into a hide in OnFormClosing; if setup
            // failed, it stays hidden and closing ends the program.
            tray.Visible = true;
        }
        catch (WebView2RuntimeNotFoundException)
        {
            if (MessageBox.Show(this, "Microsoft Edge WebView2 Runtime gerekli. Microsoft’un indirme sayfasını açmak ister misiniz?", Product, MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                OpenExternal(RuntimeDownload);
            Quit();
        }
        catch (Exception)
        {
            MessageBox.Show("Çizim penceresi başlatılamadı. Windows kurulum dosyasını yeniden çalıştırın.", Product, MessageBoxButtons.OK, MessageBoxIcon.Error);
            Quit();
        }
    }

    private void RestoreDrawing()
    {
        if (exiting) return;
        Show();
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Activate();
    }

    private void Quit()
    {
        exiting = true;
        Close();
    }

    protected override void OnFormClosing(FormClosingEventArgs args)
    {
        // Example: clicking the title-bar close while the tray icon is shown cancels the close and
        // hides the window. Quit sets exiting first, so its Close takes the normal path, and a
        // Windows shutdown has a different CloseReason and is not cancelled.
        if (!exiting && args.CloseReason == CloseReason.UserClosing && tray.Visible)
        {
            args.Cancel = true;
            Hide();
            PrepareNextOpening();
        }
        base.OnFormClosing(args);
    }

    private async void PrepareNextOpening()
    {
        try
        {
            // Asks the page script to reset for the next opening, but only if it defined that
            // object. Errors from a browser that is already torn down are ignored; the method is
            // async void, so no caller awaits it.
            if (browser.CoreWebView2 != null) await browser.CoreWebView2.ExecuteScriptAsync("window.TKWindowsDrawing && window.TKWindowsDrawing.prepareNewSession()");
        }
        catch (InvalidOperationException) { }
        catch (COMException) { }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && !disposedResources)
        {
            disposedResources = true;
            // Stops the thread-pool wait so its callback no longer targets the form being
            // disposed.
            if (activationWait != null) activationWait.Unregister(null);
            tray.Visible = false;
            tray.ContextMenuStrip.Dispose();
            tray.Dispose();
        }
        base.Dispose(disposing);
    }

    private static bool IsDrawing(string value)
    {
        Uri uri;
        // Accepts only absolute HTTPS URIs on the default port, on either of the two listed host
        // names, whose path is exactly the section root or lies below it. A path that starts with
        // the root's letters but continues without a slash fails both path tests.
        return Uri.TryCreate(value, UriKind.Absolute, out uri) &&
            uri.Scheme == Uri.UriSchemeHttps && uri.IsDefaultPort &&
            (uri.Host == "www.landanex.com" || uri.Host == "landanex.com") &&
            (uri.AbsolutePath == "/aluminyum-cizim" || uri.AbsolutePath.StartsWith("/aluminyum-cizim/", StringComparison.Ordinal));
    }

    private static void OpenExternal(string value)
    {
        Uri uri;
        // Only HTTPS URIs are passed to the shell, which opens them in the default browser; any
        // other value is ignored.
        if (Uri.TryCreate(value, UriKind.Absolute, out uri) && uri.Scheme == Uri.UriSchemeHttps)
            Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
    }
}
