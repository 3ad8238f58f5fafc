/*
 * Ensures the x86 MSVC 9.0 C runtime is installed before the game starts. Present looks in the
 * side-by-side store for a new enough copy. Ensure calls it first and, only when it is missing and
 * the user agrees, downloads the installer to a uniquely named temp file. It then checks the
 * file's exact length and SHA-256 against Digest, runs it elevated, waits for it and calls Present
 * again to confirm. Declining throws OperationCanceledException, and the temp file is deleted
 * however the method ends.
 */
using System;
using System.IO;
using System.Net;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Security.Cryptography;
using System.Windows.Forms;

public static class GameRuntime
{
    // Microsoft's fixed, public x86 MSVC 9.0.30729.6161 bootstrapper.
    public const string Url = "https://download.microsoft.com/download/5/d/8/5d8c65cb-c849-4025-8e95-c3966cafd8ae/vcredist_x86.exe";
    public const string Digest = "8742bcbf24ef328a72d2a27b693cc7071e38d3bb4b9b44dec42aa3d2c8d61d92";
    public static bool Present()
    {
        string store = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "WinSxS");
        try {
            // Splitting a directory name on '_' puts the version fourth: for
            // x86_microsoft.vc90.crt_1fc8b3b9a1e18e3b_9.0.30729.6161_..., index 3 is
            // 9.0.30729.6161. The search pattern guarantees that index exists.
            foreach (var path in Directory.GetDirectories(store, "x86_microsoft.vc90.crt_1fc8b3b9a1e18e3b_9.0.*")) {
                Version v; if (Version.TryParse(Path.GetFileName(path).Split('_')[3], out v) &&
                    v >= new Version(9, 0, 30729, 6161) && File.Exists(Path.Combine(path, "msvcr90.dll"))) return true; }
        } catch (IOException) { } catch (UnauthorizedAccessException) { }
        // Reaching here, including when the store can't be listed, means no qualifying copy was
        // found.
        return false;
    }
    public static async Task Ensure(Form parent, CancellationToken cancel, Action<string,int> report)
    {
        if (Present()) return;
        if (MessageBox.Show(parent, "Para abrir o jogo, este computador precisa de um componente oficial da Microsoft. " +
            "Deseja baixar e abrir o instalador desse componente agora? (4,5 MB)\n\n" +
            "O Windows poderá pedir permissão para instalar.", "Armageddon",
            MessageBoxButtons.YesNo, MessageBoxIcon.Information) != DialogResult.Yes)
            throw new OperationCanceledException("Componente necessário não instalado.");
        string path = Path.Combine(Path.GetTempPath(), "Armageddon-runtime-" + Guid.NewGuid().ToString("N") + ".exe");
        try
        {
            report("Baixando componente oficial da Microsoft...", 0);
            using (var client = new WebClient())
            using (cancel.Register(client.CancelAsync))
            {
                // The percentage goes into the text only; the numeric argument stays 0 throughout.
                client.DownloadProgressChanged += (s, e) => report("Preparando componente do Windows: " +
                    e.ProgressPercentage + "%", 0);
                await client.DownloadFileTaskAsync(new Uri(Url), path);
            }
            cancel.ThrowIfCancellationRequested();
            string actual; using (var sha = SHA256.Create()) using (var stream = File.OpenRead(path))
                actual = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
            // Both the byte length and the lowercase hex SHA-256 must match before the file is
            // ever executed.
            if (new FileInfo(path).Length != 4483040L || actual != Digest)
                throw new IOException("O componente baixado não passou na verificação. Tente novamente.");
            report("Conclua a instalação do componente na janela da Microsoft...", 0);
            var start = new ProcessStartInfo(path) { UseShellExecute = true };
            // The runas verb asks Windows for elevation, so the user may see a permission prompt.
            start.Verb = "runas";
            using (var process = Process.Start(start))
            {
                // Waiting on a pool thread keeps the calling UI thread responsive; cancellation is
                // not observed until the installer exits.
                await Task.Run(() => process.WaitForExit());
                // 3010 is the standard Windows "success, restart required" code, so it is accepted
                // like 0.
                if (process.ExitCode != 0 && process.ExitCode != 3010)
                    throw new IOException("O componente não foi instalado. Execute o instalador novamente para continuar.");
            }
            cancel.ThrowIfCancellationRequested();
            // An installer can report success yet need a restart before the files appear, so the
            // store is checked again.
            if (!Present()) throw new IOException("Reinicie o Windows se solicitado e abra este instalador novamente.");
        }
        finally { try { if (File.Exists(path)) File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
    }
}
