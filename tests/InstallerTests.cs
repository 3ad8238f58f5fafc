/*
 * End-to-end tests of the installer against the served release. They cover the window flow,
 * pausing and resuming an install, and the --apply and --preview command lines run as a separate
 * process. They also cover starting the installed game, locating the runtime, resolving and
 * validating folders, and checking and counting staged bytes. Served() fetches the manifest on
 * every call, and installed files are compared with its digests rather than fixed values. Each
 * test works in fresh folders from NewFolder, so tests share no install state.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

// Runs under Xvfb against the release that stubs/update-server publishes.
public class InstallerTests
{
    /// <summary>
    /// Ends with a slash, so Updater's relative lookups such as manifest.json resolve beneath it.
    /// </summary>
    const string Url = "https://game-updates.example/updates/";

    // xunit's runner starts in the test assembly's folder; the window and GameRuntime are started
    // from stubs/, as the README's start command does.
    public InstallerTests()
    {
        // xunit creates a new instance for each test, so every test starts in this folder even
        // after another test changed it.
        Environment.CurrentDirectory = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs"));
    }

    static Manifest Served()
    {
        return InstallService.Describe(Path.GetTempPath(), Url, CancellationToken.None);
    }
    static string NewFolder()
    {
        // Unique per call and not created here; tests that need the folder to exist create it
        // themselves.
        return Path.Combine(Path.GetTempPath(), "armageddon-test-" + Guid.NewGuid().ToString("N"));
    }
    static void AssertInstalled(string root)
    {
        // Hashes in the same lowercase hex form as Updater.Hash; a missing file makes
        // File.OpenRead throw and fails the test.
        foreach (Entry f in Served().files)
            using (var sha = SHA256.Create()) using (var stream = File.OpenRead(Path.Combine(root, f.path)))
                Assert.Equal(f.sha256, BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant());
    }
    static void Wait(Func<bool> done)
    {
        // Pumps the message loop every 20 ms so the window's continuations run on this thread;
        // after 120 s it returns without failing, leaving the caller's assertion to report the
        // timeout.
        for (var clock = Stopwatch.StartNew(); !done() && clock.Elapsed.TotalSeconds < 120; Thread.Sleep(20)) Application.DoEvents();
    }
    // The built installer, run under Mono as a user would start it.
    static int Run(params string[] args)
    {
        // Quotes every argument and puts the installer assembly first, so Run("--preview", png)
        // passes "<assembly>" "--preview" "<png>".
        string line = string.Join(" ", new[] { typeof(InstallService).Assembly.Location }.Concat(args).Select(a => "\"" + a + "\""));
        using (var process = Process.Start(new ProcessStartInfo("mono", line) { UseShellExecute = false }))
        {
            process.WaitForExit();
            // 0 means success and 1 failure, as ApplyWritesTheResultFile checks.
            return process.ExitCode;
        }
    }

    [Fact]
    public void WindowInstallsTheServedRelease()
    {
        string root = NewFolder();
        // Restored in the finally so later code on this thread sees the previous context.
        SynchronizationContext saved = SynchronizationContext.Current;
        // What Application.Run provides: awaits in the window resume on its thread.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        try
        {
            using (var window = new InstallWindow(true))
            {
                window.Show();
                window.Controls.OfType<TextBox>().Single().Text = root;
                foreach (CheckBox box in window.Controls.OfType<CheckBox>()) box.Checked = false;
                Button install = window.Controls.OfType<GoldButton>().Single(b => b.Text == "INSTALAR");
                install.PerformClick();
                // Waits for the button to switch to its post-install label; on a timeout the
                // Contains check below fails.
                Wait(() => install.Text == "ABRIR ARMAGEDDON");
                Assert.Contains(window.Controls.OfType<Label>(), l => l.Text == "Instalação concluída. Versão " + Served().release + " pronta para jogar.");
            }
        }
        finally { SynchronizationContext.SetSynchronizationContext(saved); }
        AssertInstalled(root);
    }

    [Fact]
    public void PausedInstallResumesFromStagedBytes()
    {
        string root = NewFolder();
        // Single requires the release to hold exactly one file at or above the striping threshold.
        Entry large = Served().files.Single(f => f.size >= StripedTransfer.Threshold);
        var pause = new CancellationTokenSource();
        Assert.ThrowsAny<OperationCanceledException>(() =>
            InstallService.Install(root, Url, (text, percent) => { if (percent > 0) pause.Cancel(); }, pause.Token));
        // The paused transfer must leave part of the large file in the staging folder.
        Assert.True(StripedTransfer.CachedBytes(Path.Combine(root, ".patcher", "downloads"), large) > 0);
        // The second install, with no token, has to finish from those staged bytes.
        InstallService.Install(root, Url, delegate { }, CancellationToken.None);
        AssertInstalled(root);
    }

    [Fact]
    public void ApplyWritesTheResultFile()
    {
        string result = NewFolder() + ".json";
        // The result file sits next to a fresh folder name; exit code 0 goes with ok true and the
        // served release.
        Assert.Equal(0, Run("--apply", NewFolder(), Url, result));
        Result applied = new JavaScriptSerializer().Deserialize<Result>(File.ReadAllText(result));
        Assert.True(applied.ok);
        Assert.Equal(Served().release, applied.release);

        // An endpoint without a release exits 1 and overwrites the same result file with ok false
        // and a message.
        Assert.Equal(1, Run("--apply", NewFolder(), "https://game-updates.example/missing/", result));
        Result failed = new JavaScriptSerializer().Deserialize<Result>(File.ReadAllText(result));
        Assert.False(failed.ok);
        Assert.False(string.IsNullOrEmpty(failed.message));
    }

    [Fact]
    public void PreviewSavesTheWindow()
    {
        string png = NewFolder() + ".png";
        Assert.Equal(0, Run("--preview", png));
        // The saved image must have exactly the size of a window built with false.
        using (var window = new InstallWindow(false)) using (var image = Image.FromFile(png))
            Assert.Equal(window.Size, image.Size);
    }

    [Fact]
    public void OpenStartsTheGame()
    {
        string root = NewFolder(), started = Path.Combine(root, "started.txt");
        InstallService.Install(root, Url, delegate { }, CancellationToken.None);
        InstallService.Open(root);
        // started.txt appears under root only if Open starts the game with the install folder as
        // its working directory, because the game writes the file there.
        Wait(() => File.Exists(started));
        Assert.True(File.Exists(started));
    }

    [Fact]
    public void RuntimeIsLookedUpInTheComponentStore()
    {
        // Found from the folder the constructor made current, but not from an empty folder, so the
        // lookup follows the current directory; the finally restores it.
        Assert.True(GameRuntime.Present());
        string saved = Environment.CurrentDirectory, empty = NewFolder();
        Directory.CreateDirectory(empty);
        try
        {
            Environment.CurrentDirectory = empty;
            Assert.False(GameRuntime.Present());
        }
        finally { Environment.CurrentDirectory = saved; }
    }

    [Fact]
    public void FoldersAreResolvedOrRefused()
    {
        string empty = NewFolder(), foreign = NewFolder(), installed = NewFolder(), file = Path.Combine(foreign, "notas.txt");
        Directory.CreateDirectory(empty);
        Directory.CreateDirectory(foreign);
        File.WriteAllText(file, "");
        Directory.CreateDirectory(Path.Combine(installed, ".patcher"));
        File.WriteAllText(Path.Combine(installed, ".patcher", "installer.json"), "{}");

        // A folder with no entries is used as is when the flag is false; a folder holding other
        // files gets a game subfolder instead.
        Assert.Equal(empty, InstallService.ResolveFolder(empty, false));
        Assert.Equal(Path.Combine(foreign, "Armageddon"), InstallService.ResolveFolder(foreign, false));
        // With true even an empty folder gets the subfolder, unless it already holds
        // .patcher/installer.json.
        Assert.Equal(Path.Combine(empty, "Armageddon"), InstallService.ResolveFolder(empty, true));
        Assert.Equal(installed, InstallService.ResolveFolder(installed, true));
        Assert.Equal("Já existe um arquivo com esse nome. Escolha outra pasta.",
            Assert.Throws<IOException>(() => InstallService.ValidateFolder(file)).Message);
        Assert.Equal("Essa pasta contém outros arquivos. Escolha uma pasta vazia ou a pasta do Armageddon.",
            Assert.Throws<IOException>(() => InstallService.ValidateFolder(foreign)).Message);
        // The empty folder's path plus 150 characters goes past the limit the message names.
        Assert.Equal("Escolha uma pasta local, com um caminho de até 150 caracteres.",
            Assert.Throws<IOException>(() => InstallService.ValidateFolder(Path.Combine(empty, new string('a', 150)))).Message);
    }

    [Fact]
    public void StagedBytesAreCheckedAndCountedOnce()
    {
        string root = NewFolder(), stage = Path.Combine(root, ".patcher", "downloads");
        Entry small = Served().files.First(f => f.size < StripedTransfer.Threshold);
        string part = Path.Combine(stage, small.sha256 + ".part");
        Directory.CreateDirectory(stage);
        File.WriteAllText(Path.Combine(root, ".patcher", "installer.json"), "{}");
        // A zero-filled .part of the right length: Download returns at once for a full .part, so
        // it goes straight to the hash check, which the zeros fail.
        File.WriteAllBytes(part, new byte[small.size]);
        Assert.Contains("não passou na verificação", Assert.Throws<InvalidDataException>(() =>
            InstallService.Install(root, Url, delegate { }, CancellationToken.None)).Message);
        // The failed check deletes the .part, so the next Install downloads the file again and
        // completes.
        Assert.False(File.Exists(part));
        InstallService.Install(root, Url, delegate { }, CancellationToken.None);
        AssertInstalled(root);

        // A 5 MiB prefix, the full 8 MiB segment at 0 and 1 MiB of the next count 9 MiB.
        var entry = new Entry { path = "pack/cached.pak", size = 40L << 20, sha256 = "cached" };
        Directory.CreateDirectory(Path.Combine(stage, "segments", "cached"));
        // SetLength gives each staged file its length without writing data; segment names are
        // inclusive byte ranges, so 0-8388607 is 8 MiB.
        foreach (var staged in new[] { Tuple.Create("cached.part", 5L << 20),
            Tuple.Create("segments/cached/0-8388607.part", 8L << 20), Tuple.Create("segments/cached/8388608-16777215.part", 1L << 20) })
            using (var stream = File.Create(Path.Combine(stage, staged.Item1))) stream.SetLength(staged.Item2);
        Assert.Equal(9L << 20, StripedTransfer.CachedBytes(stage, entry));
    }
}
