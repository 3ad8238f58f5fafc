/*
 * Brings an install folder up to a release manifest. ReadManifest fetches the manifest. Run keeps
 * only the entries whose installed file differs in size or SHA-256, stages each one under its
 * digest and verifies it, then copies all of them over the installed files once every one is
 * staged. A staged file comes from StripedTransfer.Fetch or, when that returns false, from one
 * resumable HTTP download into a .part file. Progress goes to the report callback, and the token
 * aborts pending requests and stops the loops between files and buffers.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Threading;
using System.Web.Script.Serialization;

// Field names are lower-case because JavaScriptSerializer maps them to the manifest's keys and
// to the --apply result file.
public class Entry
{
    /// <summary>
    /// Relative path with '/' separators; Target turns it into a path under the install root.
    /// </summary>
    public string path;
    public long size;
    /// <summary>
    /// Lowercase hex digest, compared as an exact string with Hash's output; it also names the
    /// staged file and the objects/ URL.
    /// </summary>
    public string sha256;
}
public class Manifest
{
    public string release;
    public List<Entry> files;
}
public class Result
{
    public bool ok;
    public string message;
    public string release;
}

public class Updater
{
    private readonly string root, stage;
    private readonly Action<string,int> report;
    private readonly CancellationToken cancel;

    public Updater(string directory, Action<string,int> report, CancellationToken cancel)
    {
        root = Path.GetFullPath(directory);
        // The same staging folder that EnsureSpace and StripedTransfer count cached bytes in.
        stage = Path.Combine(root, ".patcher", "downloads");
        // A null callback becomes a no-op, so the report calls need no null checks.
        this.report = report ?? delegate { };
        this.cancel = cancel;
    }
    private HttpWebRequest Request(Uri uri)
    {
        return (HttpWebRequest)WebRequest.Create(uri);
    }
    public Manifest ReadManifest(Uri endpoint)
    {
        // Resolved relative to the endpoint: a base whose path lacks a trailing slash loses its
        // last segment, so only a base ending in '/' keeps it.
        HttpWebRequest request = Request(new Uri(endpoint, "manifest.json"));
        // Cancelling aborts the request, which unblocks GetResponse; the registration is disposed
        // when the read ends.
        using (cancel.Register(request.Abort))
        using (WebResponse response = request.GetResponse())
        using (var reader = new StreamReader(response.GetResponseStream()))
            return new JavaScriptSerializer().Deserialize<Manifest>(reader.ReadToEnd());
    }
    private static string Hash(string path)
    {
        using (var sha = SHA256.Create()) using (var stream = File.OpenRead(path))
            return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
    }
    private static bool Matches(string path, Entry f)
    {
        // The cheap existence and length checks run first; && skips hashing when either fails.
        return File.Exists(path) && new FileInfo(path).Length == f.size && Hash(path) == f.sha256;
    }
    private string Target(Entry f)
    {
        return Path.Combine(root, f.path.Replace('/', Path.DirectorySeparatorChar));
    }
    public Result Run(string endpoint, Manifest manifest)
    {
        var uri = new Uri(endpoint);
        report("Verificando os arquivos instalados...", 0);
        // Every present file of the right size is hashed, so this pass reads most of the
        // installation.
        List<Entry> changed = manifest.files.Where(f => !Matches(Target(f), f)).ToList();
        InstallService.EnsureSpace(root, changed);
        Directory.CreateDirectory(stage);
        // At least 1 so the percentage below never divides by zero when nothing changed; done
        // holds the bytes of finished entries.
        long total = Math.Max(1, changed.Sum(f => f.size)), done = 0;
        foreach (Entry f in changed)
        {
            cancel.ThrowIfCancellationRequested();
            string final = Path.Combine(stage, f.sha256), part = final + ".part";
            // A file is staged under its digest only after its check, so a complete one is reused.
            if (!File.Exists(final) || new FileInfo(final).Length != f.size)
            {
                Action<long> progress = bytes =>
                {
                    // With total 200 MiB, done 100 MiB and bytes 50 MiB this gives 75; Min caps it
                    // at 100 if bytes overshoot.
                    int percent = (int)(100 * Math.Min(total, done + bytes) / total);
                    report("Baixando os arquivos do jogo: " + percent + "%", percent);
                };
                try
                {
                    // Either path has to leave the whole body at part, since the check below reads
                    // it there.
                    if (!StripedTransfer.Fetch(f, stage, uri, Request, cancel, progress)) Download(uri, f, part, progress);
                }
                // Parallel.ForEach wraps what the segments throw; callers handle the original
                // exception (WebException is retried, a cancel is a pause).
                catch (AggregateException error)
                {
                    // A cancel surfacing inside the aggregate is rethrown as
                    // OperationCanceledException; otherwise the first inner exception is rethrown
                    // with its original stack trace.
                    cancel.ThrowIfCancellationRequested();
                    ExceptionDispatchInfo.Capture(error.Flatten().InnerException).Throw();
                }
                if (new FileInfo(part).Length != f.size || Hash(part) != f.sha256)
                {
                    // Both the .part and any striped segments go, so the next run fetches the file
                    // from scratch.
                    File.Delete(part);
                    StripedTransfer.Discard(stage, f);
                    throw new InvalidDataException("O arquivo " + f.path + " não passou na verificação. Abra o instalador novamente para baixá-lo de novo.");
                }
                File.Move(part, final);
            }
            done += f.size;
        }
        report("Instalando os arquivos do jogo...", 100);
        foreach (Entry f in changed)
        {
            cancel.ThrowIfCancellationRequested();
            string target = Target(f);
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(Path.Combine(stage, f.sha256), target, true);
        }
        // Staged copies go only after every file is in place; two entries may share one digest.
        foreach (Entry f in changed) File.Delete(Path.Combine(stage, f.sha256));
        return new Result { ok = true, message = "Versão " + manifest.release + " instalada.", release = manifest.release };
    }
    private void Download(Uri endpoint, Entry f, string part, Action<long> progress)
    {
        // The resume offset: the bytes an earlier attempt left in the .part.
        long have = File.Exists(part) ? new FileInfo(part).Length : 0;
        // A .part that is already full goes straight to the check.
        if (File.Exists(part) && have >= f.size) return;
        HttpWebRequest request = Request(new Uri(endpoint, "objects/" + f.sha256));
        if (have > 0) request.AddRange(have);
        using (cancel.Register(request.Abort))
        using (var response = (HttpWebResponse)request.GetResponse())
        using (Stream input = response.GetResponseStream())
        // A 200 reply sends the whole file, so the .part starts over.
        using (var output = new FileStream(part, response.StatusCode == HttpStatusCode.PartialContent ? FileMode.Append : FileMode.Create, FileAccess.Write))
        {
            // 0 after Create and the existing length after Append, so progress counts the whole
            // file.
            have = output.Length;
            byte[] buffer = new byte[256 * 1024];
            int read;
            while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
            {
                cancel.ThrowIfCancellationRequested();
                output.Write(buffer, 0, read);
                progress(have += read);
            }
        }
        // A short body is a dropped connection: Install's retry loop resumes from the .part.
        if (have < f.size) throw new WebException("Conexão interrompida. Retomando o download.", WebExceptionStatus.ReceiveFailure);
    }
    public static bool IsGameRunning(string root)
    {
        string exe = Path.Combine(Path.GetFullPath(root), "Armageddon.exe");
        // Processes are matched by name, then by full executable path ignoring case, so a
        // same-named program elsewhere does not count; ones whose module cannot be read are
        // skipped.
        foreach (Process process in Process.GetProcessesByName("Armageddon"))
            using (process)
                try { if (string.Equals(process.MainModule.FileName, exe, StringComparison.OrdinalIgnoreCase)) return true; }
                catch (Win32Exception) { } catch (InvalidOperationException) { }
        return false;
    }
}
