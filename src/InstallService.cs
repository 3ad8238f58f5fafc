/*
 * Chooses, validates and fills the game folder. ResolveFolder and ValidateFolder turn a user's
 * choice into a local, non-shared folder with no redirection anywhere on its path, which is empty
 * or already holds an install. Install validates again, reads the manifest through Updater, takes
 * an exclusive lock file under .patcher and writes the marker that later validation recognises. It
 * then runs Updater, allowing up to three attempts on network errors. EnsureSpace estimates disk
 * needs from StripedTransfer's cache, and CreateShortcut and Open work with the installed
 * executable.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Diagnostics;
using System.Runtime.InteropServices;

public class InstallService
{
    /// <summary>
    /// Recorded as BaseUrl in Patcher.ini by Install.
    /// </summary>
    public const string Endpoint = "https://patch-server.example/updates/";
    public static string DefaultFolder
    {
        get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Armageddon"); }
    }
    /// <summary>
    /// True when path is the drive root or exactly one of the listed well-known folders, compared
    /// case-insensitively with trailing backslashes removed, so C:\ and C: match. Subfolders such
    /// as Documents\Games do not count. Empty entries, which GetFolderPath returns for folders
    /// absent on this machine, are skipped.
    /// </summary>
    private static bool SharedFolder(string path)
    {
        string[] roots = {
            Path.GetPathRoot(path), Environment.GetFolderPath(Environment.SpecialFolder.Windows),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            Environment.GetFolderPath(Environment.SpecialFolder.Personal), Path.GetTempPath()
        };
        return roots.Any(s => !string.IsNullOrEmpty(s) &&
            string.Equals(path.TrimEnd('\\'), s.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase));
    }
    public static string ResolveFolder(string path, bool selectedParent)
    {
        string full = Path.GetFullPath(string.IsNullOrWhiteSpace(path) ? DefaultFolder : path);
        // A folder counts as an existing install if it has the installer marker, or both the
        // executable and the pack folder.
        bool marked = File.Exists(Path.Combine(full, ".patcher", "installer.json")) ||
            (File.Exists(Path.Combine(full, "Armageddon.exe")) && Directory.Exists(Path.Combine(full, "pack")));
        bool sameName = string.Equals(Path.GetFileName(full.TrimEnd('\\')), "Armageddon", StringComparison.OrdinalIgnoreCase);
        // Otherwise the game's subfolder is appended when the user picked a parent, the folder is
        // shared, or it already has content. For example, a non-empty D:\Games gets the subfolder
        // added instead of being used directly.
        if (!marked && !sameName && (selectedParent || SharedFolder(full) ||
            (Directory.Exists(full) && Directory.EnumerateFileSystemEntries(full).Any()))) full = Path.Combine(full, "Armageddon");
        return ValidateFolder(full);
    }
    public static string ValidateFolder(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) throw new IOException("Escolha uma pasta para o Armageddon.");
        string full = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar);
        // Rejects UNC paths, quotes and paths over 150 characters. The minimum of 4 rules out bare
        // roots such as C:, left after trimming, so the shortest accepted path looks like C:\a.
        if (full.StartsWith(@"\\") || full.Length < 4 || full.IndexOf('"') >= 0 || full.Length > 150) throw new IOException("Escolha uma pasta local, com um caminho de até 150 caracteres.");
        if (SharedFolder(full)) throw new IOException("Crie uma pasta própria para o Armageddon dentro desse local.");
        // Walks from the folder up through every ancestor, rejecting a junction or symbolic link
        // anywhere on the path. Ancestors that don't exist yet are skipped.
        for (string scan = full; !string.IsNullOrEmpty(scan); scan = Path.GetDirectoryName(scan))
            if ((File.Exists(scan) || Directory.Exists(scan)) && (File.GetAttributes(scan) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Escolha uma pasta normal, sem redirecionamento de sistema.");
        if (File.Exists(full)) throw new IOException("Já existe um arquivo com esse nome. Escolha outra pasta.");
        // Same marker test as ResolveFolder: a non-empty folder is allowed only if it is already
        // an install.
        if (Directory.Exists(full) && Directory.EnumerateFileSystemEntries(full).Any() &&
            !(File.Exists(Path.Combine(full, ".patcher", "installer.json")) ||
            (File.Exists(Path.Combine(full, "Armageddon.exe")) && Directory.Exists(Path.Combine(full, "pack")))))
                throw new IOException("Essa pasta contém outros arquivos. Escolha uma pasta vazia ou a pasta do Armageddon.");
        // The returned path is absolute and has no trailing separator.
        return full;
    }
    public static Manifest Describe(string directory, string endpoint, CancellationToken cancel, Action<string,int> report = null)
    {
        return new Updater(directory, report, cancel).ReadManifest(new System.Uri(endpoint));
    }
    /// <summary>
    /// Writes to a .new sibling and then swaps it in, so the target holds either the old or the new
    /// full text. The text is written as UTF-8 without a byte-order mark.
    /// </summary>
    private static void WriteAtomic(string path, string text)
    {
        string temp = path + ".new";
        File.WriteAllText(temp, text, new System.Text.UTF8Encoding(false));
        if (File.Exists(path)) File.Replace(temp, path, null);
        else File.Move(temp, path);
    }
    /// <summary>
    /// Each entry needs twice its size minus the bytes already staged, plus a 512 MiB margin
    /// overall. Example: one 1024 MiB entry with 256 MiB cached needs 2048 − 256 + 512 = 2304 MiB,
    /// shown as about 2.3 GB (divided by 2^30).
    /// </summary>
    public static void EnsureSpace(string root, System.Collections.Generic.List<Entry> changed)
    {
        long needed = 0;
        foreach (var entry in changed)
        {
            long cached = StripedTransfer.CachedBytes(System.IO.Path.Combine(root, ".patcher", "downloads"), entry);
            needed += (2L * entry.size) - cached;
        }
        var drive = new DriveInfo(Path.GetPathRoot(root));
        if (drive.AvailableFreeSpace < needed + 512L * 1024 * 1024)
            throw new IOException("Espaço insuficiente. Libere pelo menos " +
                ((needed + 512L * 1024 * 1024) / 1073741824d).ToString("0.0") + " GB para preparar o jogo.");
    }
    public static Result Install(string path, string endpoint, Action<string,int> report, CancellationToken cancel)
    {
        string full = ValidateFolder(path);
        if (Updater.IsGameRunning(full)) throw new IOException("Feche o Armageddon para instalar ou reparar os arquivos.");
        report("Consultando a versão mais recente...", 0);
        // The manifest is read once, before the lock is taken, and reused by every retry.
        Manifest manifest = Describe(full, endpoint, cancel, report);
        Directory.CreateDirectory(Path.Combine(full, ".patcher"));
        // FileShare.None makes this handle exclusive, so a second installer on the same folder
        // fails to open it while this one runs. The lock is held until the method returns.
        using (new FileStream(Path.Combine(full, ".patcher", "installer.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
        {
            // This marker lets later ResolveFolder and ValidateFolder calls accept the folder even
            // before any game files arrive.
            WriteAtomic(Path.Combine(full, ".patcher", "installer.json"), "{\"product\":\"Armageddon\",\"installer\":1}");
            WriteAtomic(Path.Combine(full, "Patcher.ini"), "BaseUrl=" + Endpoint + Environment.NewLine);
            Result result = null;
            // Each attempt builds a fresh Updater, while already staged bytes stay on disk for it
            // to pick up. Only WebException is retried, and the third failure propagates.
            for (int attempt = 0; attempt < 3; attempt++) try
            {
                result = new Updater(full, report, cancel).Run(endpoint, manifest);
                break;
            }
            catch (System.Net.WebException) { if (attempt == 2) throw;
                report("A conexão foi interrompida. Retomando o download...", 0);
                // WaitOne returns true only if cancellation is signalled during the 2-second
                // pause, which then becomes OperationCanceledException.
                if (cancel.WaitHandle.WaitOne(2000)) cancel.ThrowIfCancellationRequested(); }
            if (result == null || !result.ok) throw new IOException("Não foi possível concluir a instalação.");
            return result;
        }
    }
    /// <summary>
    /// Creates a desktop shortcut through the WScript.Shell COM object using late binding, and
    /// returns the .lnk path it used. The executable must already exist.
    /// </summary>
    public static string CreateShortcut(string directory, string desktop)
    {
        string root = Path.GetFullPath(directory), exe = Path.Combine(root, "Armageddon.exe");
        if (!File.Exists(exe)) throw new FileNotFoundException("O atualizador ainda não foi instalado.");
        Directory.CreateDirectory(desktop);
        Type shellType = Type.GetTypeFromProgID("WScript.Shell");
        object shell = Activator.CreateInstance(shellType), link = null;
        try
        {
            string path = Path.Combine(desktop, "Armageddon.lnk");
            // Keep the copy created by the original installer path whenever
            // this is the very same installation; otherwise choose an
            // Armageddon (2).lnk-style name instead of reusing another game's
            // shortcut.
            for (int suffix = 0; File.Exists(path); suffix++)
            {
                object existing = shellType.InvokeMember("CreateShortcut",
                    System.Reflection.BindingFlags.InvokeMethod, null, shell, new object[] { path });
                try
                {
                    string target = (string)existing.GetType().InvokeMember("TargetPath",
                        System.Reflection.BindingFlags.GetProperty, null, existing, null);
                    if (string.Equals(target, exe, StringComparison.OrdinalIgnoreCase)) break;
                }
                finally { Marshal.FinalReleaseComObject(existing); }
                // suffix 0 tries "(2)", suffix 1 tries "(3)", and so on.
                path = Path.Combine(desktop, "Armageddon (" + (suffix + 2) + ").lnk");
            }
            // CreateShortcut opens either the existing .lnk or a new one; the properties set below
            // overwrite it, and Save writes it out.
            link = shellType.InvokeMember("CreateShortcut",
                System.Reflection.BindingFlags.InvokeMethod, null, shell, new object[] { path });
            Type linkType = link.GetType();
            linkType.InvokeMember("TargetPath", System.Reflection.BindingFlags.SetProperty, null,
                link, new object[] { exe });
            linkType.InvokeMember("WorkingDirectory", System.Reflection.BindingFlags.SetProperty, null,
                link, new object[] { root });
            linkType.InvokeMember("IconLocation", System.Reflection.BindingFlags.SetProperty, null,
                link, new object[] { Path.Combine(root, "Armageddon.ico") + ",0" });
            linkType.InvokeMember("Description", System.Reflection.BindingFlags.SetProperty, null,
                link, new object[] { "Jogar e atualizar Armageddon" });
            linkType.InvokeMember("Save", System.Reflection.BindingFlags.InvokeMethod, null, link, null);
            return path;
        }
        finally
        {
            // The COM objects are released here even when saving fails.
            if (link != null) Marshal.FinalReleaseComObject(link);
            Marshal.FinalReleaseComObject(shell);
        }
    }
    public static void Open(string root)
    {
        // Starts the game through the shell with the install folder as its working directory,
        // without waiting for it.
        Process.Start(new ProcessStartInfo(Path.Combine(root, "Armageddon.exe")) { WorkingDirectory = root, UseShellExecute = true });
    }
}
