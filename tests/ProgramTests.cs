using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

public class ProgramTests
{
    private static readonly string Here = AppDomain.CurrentDomain.BaseDirectory;
    private static readonly string SetupExe = Path.Combine(Here, "LandaNex-Aluminyum-Cizim-Kurulum.exe");
    private static readonly Type Setup = Type.GetType("DrawingSetup, LandaNex-Aluminyum-Cizim-Kurulum", true);
    private static readonly Type Window = Type.GetType("DrawingWindow, LandaNex-Aluminyum-Cizim", true);
    private static readonly string Version = AssemblyName.GetAssemblyName(SetupExe).Version.ToString();
    private static readonly string[] Payload =
    {
        "LandaNex-Aluminyum-Cizim.exe", "Microsoft.Web.WebView2.Core.dll", "Microsoft.Web.WebView2.WinForms.dll",
        "WebView2-LICENSE.txt", "WebView2-NOTICE.txt", "WebView2Loader.dll"
    };

    // Mono takes LocalAppData, the desktop and its registry store from these: no test reaches the real home.
    static ProgramTests()
    {
        string home = NewFolder();
        Environment.SetEnvironmentVariable("HOME", home);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(home, "data"));
    }

    private static string NewFolder()
    {
        string folder = Path.Combine(Path.GetTempPath(), "landanex-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    private static int Run(string file, string arguments, string dataHome = null)
    {
        var start = new ProcessStartInfo(file, arguments) { UseShellExecute = false };
        if (dataHome != null)
            start.EnvironmentVariables["XDG_DATA_HOME"] = dataHome;
        using (Process process = Process.Start(start))
        {
            process.WaitForExit();
            return process.ExitCode;
        }
    }

    private static object Call(Type type, string name, params object[] arguments)
    {
        try { return type.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, arguments); }
        catch (TargetInvocationException error) { throw error.InnerException; }
    }

    private static string Install(string root) => (string)Call(Setup, "Install", root);

    private static object Field(object owner, string name) =>
        owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);

    [Fact]
    public void OtherArgumentsExitTwo()
    {
        Assert.Equal(2, Run(SetupExe, "x y z"));
        Assert.Equal(2, Run(Path.Combine(Here, "LandaNex-Aluminyum-Cizim.exe"), "x"));
    }

    [Fact]
    public void InstallPutsThePayloadInTheVersionFolderAndLeavesIdenticalFiles()
    {
        string root = NewFolder();
        string app = Install(root);
        string folder = Path.Combine(root, Version);
        Assert.Equal(new[] { folder }, Directory.GetFileSystemEntries(root));
        Assert.Equal(Payload, Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(name => name, StringComparer.Ordinal));
        Assert.Equal(Path.Combine(folder, "LandaNex-Aluminyum-Cizim.exe"), app);
        Assert.Equal(Version, AssemblyName.GetAssemblyName(app).Version.ToString());
        DateTime[] written = Directory.GetFiles(folder).Select(File.GetLastWriteTimeUtc).ToArray();

        Install(root);
        Assert.Equal(written, Directory.GetFiles(folder).Select(File.GetLastWriteTimeUtc));
        Assert.Equal(new[] { folder }, Directory.GetFileSystemEntries(root));
    }

    [Fact]
    public void InstallRefusesALinkedRoot()
    {
        string target = NewFolder();
        Assert.Equal(0, Run("/bin/ln", "-s " + target + " " + target + "-link"));
        Assert.Throws<IOException>(() => Install(target + "-link"));
        Assert.Empty(Directory.GetFileSystemEntries(target));
    }

    [Fact]
    public void SelfTestOnAFolderThatIsNotEmptyExitsOneAndWritesNothing()
    {
        string root = NewFolder();
        File.WriteAllText(Path.Combine(root, "x"), "");
        Assert.Equal(1, Run(SetupExe, "--kurulumu-dogrula " + root));
        Assert.Equal(new[] { Path.Combine(root, "x") }, Directory.GetFileSystemEntries(root));
    }

    private static string InstallForRemoval(string dataHome)
    {
        string root = Path.Combine(dataHome, "Programs", "LandaNex", "AluminyumCizim");
        Install(root);
        File.Copy(SetupExe, Path.Combine(root, "LandaNex-Aluminyum-Cizim-Kurulum.exe"));
        return root;
    }

    [Fact]
    public void FinishRemovalRemovesTheInstallAndItsRoot()
    {
        string dataHome = NewFolder();
        string root = InstallForRemoval(dataHome);
        Assert.Equal(2, Run(SetupExe, "--kaldirmayi-tamamla abc", dataHome));
        Assert.Equal(2, Directory.GetFileSystemEntries(root).Length);

        Assert.Equal(0, Run(SetupExe, "--kaldirmayi-tamamla " + int.MaxValue, dataHome));
        Assert.False(Directory.Exists(root));
    }

    [Fact]
    public void FinishRemovalKeepsARootWithOtherFolders()
    {
        string dataHome = NewFolder();
        string root = InstallForRemoval(dataHome);
        Directory.CreateDirectory(Path.Combine(root, "veriler"));
        Assert.Equal(0, Run(SetupExe, "--kaldirmayi-tamamla " + int.MaxValue, dataHome));
        Assert.Equal(new[] { Path.Combine(root, "veriler") }, Directory.GetFileSystemEntries(root));
    }

    [Fact]
    public void InstallationCheckNeedsTheWebView2Files()
    {
        string app = Install(NewFolder());
        Assert.Equal(0, Run(app, "--kurulum-kontrol"));
        File.Delete(Path.Combine(Path.GetDirectoryName(app), "WebView2Loader.dll"));
        Assert.Equal(2, Run(app, "--kurulum-kontrol"));
    }

    [Fact]
    public void OnlyTheDrawingSiteIsInScope()
    {
        foreach (string inside in new[] { "https://www.landanex.com/aluminyum-cizim/", "https://landanex.com/aluminyum-cizim",
            "https://www.landanex.com/aluminyum-cizim/proje/7" })
            Assert.True((bool)Call(Window, "IsDrawing", inside), inside);
        foreach (string outside in new[] { "http://www.landanex.com/aluminyum-cizim/", "https://www.landanex.com:8443/aluminyum-cizim/",
            "https://www.landanex.com/aluminyum-cizimx", "https://example.com/aluminyum-cizim/", "aluminyum-cizim/" })
            Assert.False((bool)Call(Window, "IsDrawing", outside), outside);
    }

    [Fact]
    public void TheWindowOpensTheDrawingHidesOnCloseAndQuitsFromTheTray()
    {
        var activation = new EventWaitHandle(false, EventResetMode.AutoReset);
        Form window = null;
        var ready = new ManualResetEventSlim();
        var ui = new Thread(() =>
        {
            window = (Form)Activator.CreateInstance(Window, BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { activation }, null);
            window.HandleCreated += (sender, args) => ready.Set();
            Application.Run(window);
        });
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
        Assert.True(ready.Wait(20000));
        var tray = (NotifyIcon)Field(window, "tray");
        Func<Func<bool>, bool> until = condition =>
            SpinWait.SpinUntil(() => (bool)window.Invoke(condition), 20000);
        Assert.True(until(() => tray.Visible));

        window.Invoke((MethodInvoker)(() =>
        {
            CoreWebView2 view = ((WebView2)Field(window, "browser")).CoreWebView2;
            Assert.EndsWith(" LandaNexAluminyum/1.0", view.Settings.UserAgent);
            var cancelled = new System.Collections.Generic.List<bool>();
            view.NavigationStarting += (sender, navigation) => cancelled.Add(navigation.Cancel);
            view.Navigate("https://example.com/");
            view.Navigate("https://landanex.com/aluminyum-cizim/yeni");
            Assert.Equal(new[] { true, false }, cancelled);
            window.Close();
        }));
        Assert.True(until(() => !window.Visible && !window.IsDisposed));

        activation.Set();
        Assert.True(until(() => window.Visible));

        window.Invoke((MethodInvoker)(() => tray.ContextMenuStrip.Items[1].PerformClick()));
        Assert.True(ui.Join(20000));
        Assert.True(window.IsDisposed);
    }
}
