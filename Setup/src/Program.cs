/*
 * Installs a Windows desktop application for the current user only, unpacking files that are
 * embedded in this executable as a zip into a folder named after the version under local
 * application data. It then adds desktop and Start menu shortcuts and an uninstall entry under
 * HKCU, and starts the app. Main chooses the mode from its arguments: with none it installs,
 * "--kaldir" asks the user and hands removal to a temporary copy of itself, "--kaldirmayi-tamamla"
 * waits for that parent to exit and deletes the files, and "--kurulumu-dogrula" installs into an
 * empty test folder. Install extracts into a temporary sibling folder and checks the result before
 * anything reaches the version folder. RefuseLink rejects reparse points on the paths being
 * written or deleted, and two named mutexes serialize setup and removal.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

internal static class DrawingSetup
{
    private const string Product = "LandaNex Alüminyum Çizim Programı";
    private const string Executable = "LandaNex-Aluminyum-Cizim.exe";
    private const string Setup = "LandaNex-Aluminyum-Cizim-Kurulum.exe";
    /// <summary>
    /// Register creates this key under HKCU and RemoveInstalledFiles deletes it.
    /// </summary>
    private const string RegistryPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\LandaNex.AluminyumCizim.Musteri";
    private static readonly string InstallRoot = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Programs", "LandaNex", "AluminyumCizim");
    /// <summary>
    /// Names the install subfolder, and Install requires the packaged executable to report the same
    /// version.
    /// </summary>
    private static readonly string Version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
    /// <summary>
    /// The exact set of entry names the embedded zip must contain, and also the only files
    /// RemovePayload deletes, so any other file left in a folder keeps that folder alive.
    /// </summary>
    private static readonly string[] Payload =
    {
        "LandaNex-Aluminyum-Cizim.exe",
        "Microsoft.Web.WebView2.Core.dll",
        "Microsoft.Web.WebView2.WinForms.dll",
        "WebView2Loader.dll",
        "WebView2-LICENSE.txt",
        "WebView2-NOTICE.txt"
    };

    [STAThread]
    static int Main(string[] arguments)
    {
        Application.EnableVisualStyles();
        try
        {
            // Unattended check: the folder must exist and be empty so leftovers cannot hide a
            // failure. The app must exit with 0 when run with "--kurulum-kontrol". The registry
            // and mutexes are not touched.
            if (arguments.Length == 2 && arguments[0] == "--kurulumu-dogrula")
            {
                string root = Path.GetFullPath(arguments[1]);
                if (!Directory.Exists(root))
                    throw new IOException("Test klasörü bulunamadı.");
                if (Directory.GetFileSystemEntries(root).Length != 0)
                    throw new IOException("Test klasörü boş olmalıdır.");
                string app = Install(Path.Combine(root, "Uygulama"));
                CreateShortcut(Path.Combine(root, "Masaustu"), app);
                var check = new ProcessStartInfo(app, "--kurulum-kontrol") { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = Path.GetDirectoryName(app) };
                using (Process process = Process.Start(check))
                {
                    process.WaitForExit();
                    if (process.ExitCode != 0)
                        throw new IOException("Kurulu uygulama doğrulanamadı.");
                }
                File.WriteAllText(Path.Combine(root, "sonuc.txt"), app);
                return 0;
            }
            // Second uninstall stage, running from the temp copy. It waits up to 10 seconds for
            // the parent so the setup copy in the install folder is no longer in use.
            // GetProcessById throws ArgumentException when that process has already exited.
            if (arguments.Length == 2 && arguments[0] == "--kaldirmayi-tamamla")
            {
                int parent;
                if (!int.TryParse(arguments[1], out parent))
                    return 2;
                try
                {
                    using (Process process = Process.GetProcessById(parent))
                        process.WaitForExit(10000);
                }
                catch (ArgumentException) { }
                Remove();
                return 0;
            }
            if (arguments.Length == 1 && arguments[0] == "--kaldir")
            {
                if (MessageBox.Show("LandaNex Alüminyum Çizim bu Windows hesabından kaldırılsın mı?",
                    Product, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                    return 0;
                // The running setup copy lives inside the install folder, so removal runs from a
                // uniquely named copy in temp that receives this process id.
                string cleanup = Path.Combine(Path.GetTempPath(),
                    "LandaNex-Aluminyum-Kaldir-" + Guid.NewGuid().ToString("N") + ".exe");
                File.Copy(Application.ExecutablePath, cleanup);
                Process.Start(new ProcessStartInfo(cleanup,
                    "--kaldirmayi-tamamla " + Process.GetCurrentProcess().Id) { UseShellExecute = false });
                return 0;
            }
            // Any other argument combination exits with 2 and shows no UI.
            if (arguments.Length != 0)
                return 2;
            if (!Environment.Is64BitOperatingSystem)
                throw new PlatformNotSupportedException("64 bit Windows gerekli.");
            if (MessageBox.Show("Çizim programı bu Windows hesabına kurulacak ve masaüstüne kısayol eklenecek.",
                Product, MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK)
                return 0;
            // WaitOne(0) does not block; an AbandonedMutexException still grants ownership, so it
            // counts as acquired.
            using (var guard = new Mutex(false, @"Local\LandaNex.AluminyumCizim.Kurulum.Musteri"))
            {
                bool locked;
                try { locked = guard.WaitOne(0); }
                catch (AbandonedMutexException) { locked = true; }
                if (!locked)
                    throw new IOException("Başka bir Alüminyum Çizim kurulumu çalışıyor.");
                try
                {
                    string app = Install(InstallRoot);
                    string setup = Path.Combine(InstallRoot, Setup);
                    // An existing setup copy is kept as is, not overwritten.
                    if (!File.Exists(setup))
                        File.Copy(Application.ExecutablePath, setup);
                    foreach (string folder in ShortcutFolders())
                        CreateShortcut(folder, app);
                    Register(setup, app);
                    Process.Start(new ProcessStartInfo(app) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(app) });
                }
                finally { guard.ReleaseMutex(); }
            }
            return 0;
        }
        catch (Exception error)
        {
            // Test mode reports failure only through exit code 1, without a message box.
            if (arguments.Length == 2 && arguments[0] == "--kurulumu-dogrula")
                return 1;
            MessageBox.Show(error.Message, Product, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }

    /// <summary>
    /// Returns the full path of the executable in root\Version. Rejects reparse points on the root
    /// and on an existing version folder before writing into them.
    /// </summary>
    private static string Install(string root)
    {
        Directory.CreateDirectory(root);
        RefuseLink(root);
        string folder = Path.Combine(root, Version);
        if (Directory.Exists(folder))
            RefuseLink(folder);
        string temp = Path.Combine(root, "kurulum-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(temp);
        try
        {
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("LandaNex.WindowsPayload.zip"))
            using (var package = new ZipArchive(stream, ZipArchiveMode.Read))
            {
                var names = new HashSet<string>(StringComparer.Ordinal);
                foreach (ZipArchiveEntry entry in package.Entries)
                {
                    // Rejects any entry not named exactly in Payload (which also excludes
                    // subfolder paths), any duplicate, and any declared size above 16 MiB (16 ×
                    // 1024 × 1024).
                    if (Array.IndexOf(Payload, entry.FullName) < 0 || !names.Add(entry.FullName) || entry.Length > 16777216L)
                        throw new InvalidDataException("Beklenmeyen kurulum dosyası.");
                    using (Stream input = entry.Open())
                    using (FileStream output = File.Create(Path.Combine(temp, entry.FullName)))
                        input.CopyTo(output);
                }
                // Every listed name must appear once; a zip holding only five of the six files
                // passes the loop but fails here.
                if (names.Count != Payload.Length)
                    throw new InvalidDataException("Kurulum dosyaları eksik.");
            }
            if (AssemblyName.GetAssemblyName(Path.Combine(temp, Executable)).Version.ToString() != Version)
                throw new InvalidDataException("Kurulum ve uygulama sürümü uyuşmuyor.");
            // A new version folder is created by moving the whole temp folder in one step. An
            // existing one is updated file by file.
            if (!Directory.Exists(folder))
                Directory.Move(temp, folder);
            else foreach (string fileName in Payload)
            {
                string target = Path.Combine(folder, fileName);
                RefuseLink(target);
                string source = Path.Combine(temp, fileName);
                // Identical files are skipped and stay in temp for the finally block to delete.
                // File.Replace with a null backup overwrites the target without keeping the old
                // content.
                if (File.Exists(target) && EqualFile(target, source))
                    continue;
                if (File.Exists(target))
                    File.Replace(source, target, null);
                else
                    File.Move(source, target);
            }
            return Path.Combine(folder, Executable);
        }
        finally { RemovePayload(temp); }
    }

    /// <summary>
    /// Compares lengths first so the hashing is skipped when sizes differ. Otherwise it compares
    /// the SHA-256 digests of both files.
    /// </summary>
    private static bool EqualFile(string first, string second)
    {
        using (SHA256 hash = SHA256.Create())
        using (FileStream firstFile = File.OpenRead(first))
        using (FileStream secondFile = File.OpenRead(second))
            return firstFile.Length == secondFile.Length &&
                Convert.ToBase64String(hash.ComputeHash(firstFile)) ==
                Convert.ToBase64String(hash.ComputeHash(secondFile));
    }

    /// <summary>
    /// Either path may be empty, for example when the profile has no such folder. Callers skip
    /// empty paths.
    /// </summary>
    private static IEnumerable<string> ShortcutFolders()
    {
        yield return Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        yield return Environment.GetFolderPath(Environment.SpecialFolder.Programs);
    }

    /// <summary>
    /// Creates a .lnk through the WScript.Shell COM object using late binding. After saving, it
    /// reads TargetPath back and checks it against the app path, ignoring case, and checks that the
    /// app file exists. Both COM objects are released even on failure.
    /// </summary>
    private static void CreateShortcut(string folder, string app)
    {
        if (string.IsNullOrEmpty(folder))
            return;
        Directory.CreateDirectory(folder);
        object shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
        object link = null;
        try
        {
            link = shell.GetType().InvokeMember("CreateShortcut", BindingFlags.InvokeMethod,
                null, shell, new object[] { Path.Combine(folder, Product + ".lnk") });
            link.GetType().InvokeMember("TargetPath", BindingFlags.SetProperty, null, link, new object[] { app });
            link.GetType().InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, link, new object[] { Path.GetDirectoryName(app) });
            link.GetType().InvokeMember("IconLocation", BindingFlags.SetProperty, null, link, new object[] { app + ",0" });
            link.GetType().InvokeMember("Description", BindingFlags.SetProperty, null, link, new object[] { Product });
            link.GetType().InvokeMember("Save", BindingFlags.InvokeMethod, null, link, null);
            if (!string.Equals((string)link.GetType().InvokeMember("TargetPath", BindingFlags.GetProperty, null, link, null), app, StringComparison.OrdinalIgnoreCase) ||
                !File.Exists(app))
                throw new IOException("Uygulama kısayolu doğrulanamadı.");
        }
        finally
        {
            if (link != null)
                Marshal.FinalReleaseComObject(link);
            Marshal.FinalReleaseComObject(shell);
        }
    }

    /// <summary>
    /// UninstallString quotes the setup path and adds "--kaldir", which Main treats as the
    /// uninstall request. NoModify is written as the integer 1.
    /// </summary>
    private static void Register(string uninstaller, string app)
    {
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegistryPath))
        {
            key.SetValue("DisplayName", Product);
            key.SetValue("DisplayVersion", Version);
            key.SetValue("Publisher", "LandaNex");
            key.SetValue("DisplayIcon", app + ",0");
            key.SetValue("InstallLocation", InstallRoot);
            key.SetValue("UninstallString", "\"" + uninstaller + "\" --kaldir");
            key.SetValue("NoModify", 1);
        }
    }

    /// <summary>
    /// A missing path passes. An existing file or folder carrying the ReparsePoint attribute aborts
    /// the operation.
    /// </summary>
    private static void RefuseLink(string path)
    {
        if ((File.Exists(path) || Directory.Exists(path)) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
            throw new IOException("Kurulumda bağlantı klasörleri kullanılamaz.");
    }

    /// <summary>
    /// Deletes only the Payload names, then removes the folder if nothing else is in it.
    /// </summary>
    private static void RemovePayload(string folder)
    {
        if (!Directory.Exists(folder))
            return;
        RefuseLink(folder);
        foreach (string fileName in Payload)
            File.Delete(Path.Combine(folder, fileName));
        if (Directory.GetFileSystemEntries(folder).Length == 0)
            Directory.Delete(folder);
    }

    /// <summary>
    /// Removal needs a second named mutex, separate from the setup one. If another holder owns it,
    /// the exception message reaches the user through Main's catch block and nothing is deleted.
    /// </summary>
    private static void Remove()
    {
        using (var guard = new Mutex(false, @"Local\LandaNex.AluminyumCizim.Musteri"))
        {
            bool locked;
            try { locked = guard.WaitOne(0); }
            catch (AbandonedMutexException) { locked = true; }
            if (!locked)
                throw new IOException("Bildirim alanındaki Alüminyum Çizim simgesine sağ tıklayıp Çıkış’ı seçin ve kaldırmayı yeniden başlatın.");
            try { RemoveInstalledFiles(); }
            finally { guard.ReleaseMutex(); }
        }
    }

    private static void RemoveInstalledFiles()
    {
        // Runs before the existence check, so a root that is a reparse point aborts removal
        // instead of being followed.
        RefuseLink(InstallRoot);
        if (!Directory.Exists(InstallRoot))
            return;
        foreach (string folder in Directory.GetDirectories(InstallRoot))
        {
            Version version;
            if (System.Version.TryParse(Path.GetFileName(folder), out version))
                RemovePayload(folder);
        }
        File.Delete(Path.Combine(InstallRoot, Setup));
        foreach (string folder in ShortcutFolders())
            if (!string.IsNullOrEmpty(folder))
                File.Delete(Path.Combine(folder, Product + ".lnk"));
        Registry.CurrentUser.DeleteSubKey(RegistryPath, false);
        if (Directory.GetFileSystemEntries(InstallRoot).Length == 0)
            Directory.Delete(InstallRoot);
    }
}
