/*
 * Downloads large files as parallel HTTP range requests and stitches the pieces onto the staged
 * .part file. The part of the file past the staged prefix is cut into 8 MiB chunks, each kept in
 * its own segment file under segments\<hash>, so an interrupted run resumes chunk by chunk. Fetch
 * fills those segments with up to four concurrent requests, then appends them in order to the
 * .part file and deletes them. CachedBytes counts the same files to report what is already on
 * disk, and Discard deletes the segments.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

public static class StripedTransfer
{
    public const long Chunk = 8L * 1024 * 1024;
    /// <summary>
    /// Files smaller than this (32 MiB) are never split.
    /// </summary>
    public const long Threshold = 32L * 1024 * 1024;
    /// <summary>
    /// One chunk of the file: Start and End are inclusive byte offsets, and Have is how many bytes
    /// its segment file holds.
    /// </summary>
    private class Part
    {
        public long Start, End, Have;
        public string Path;
        public long Length { get { return End - Start + 1; } }
    }

    private static string PathFor(string stage, Entry f, long start, long end)
    {
        return System.IO.Path.Combine(stage, "segments", f.sha256, start + "-" + end + ".part");
    }
    /// <summary>
    /// Bytes of f already on disk: all of them if the final file has the right size, otherwise the
    /// staged prefix plus each segment's bytes beyond that prefix. Example: with size 40 MiB and a
    /// 10 MiB prefix, a 5 MiB segment for the chunk at 8 MiB adds 5 − 2 = 3 MiB, since its first 2
    /// MiB overlap the prefix.
    /// </summary>
    public static long CachedBytes(string stage, Entry f)
    {
        string final = System.IO.Path.Combine(stage, f.sha256);
        string part = final + ".part";
        if (System.IO.File.Exists(final) && new FileInfo(final).Length == f.size) return f.size;
        long prefix = System.IO.File.Exists(part) ? Math.Min(f.size, new FileInfo(part).Length) : 0;
        long total = prefix;
        if (f.size >= Threshold) for (long start = 0; start < f.size; start += Chunk)
        {
            long end = Math.Min(f.size, start + Chunk) - 1;
            if (end < prefix) continue;
            string path = PathFor(stage, f, start, end);
            if (System.IO.File.Exists(path)) total += Math.Max(0, Math.Min(end - start + 1, new FileInfo(path).Length) - Math.Max(0, prefix - start));
        }
        // Capped at the file size in case leftover files would overcount.
        return Math.Min(f.size, total);
    }
    /// <summary>
    /// Deletes every segment file of f; the staged prefix and the final file are left alone.
    /// </summary>
    public static void Discard(string stage, Entry f)
    {
        for (long start = 0; start < f.size; start += Chunk)
        {
            string path = PathFor(stage, f, start, Math.Min(f.size, start + Chunk) - 1);
            if (System.IO.File.Exists(path)) System.IO.File.Delete(path);
        }
    }
    /// <summary>
    /// Returns false without downloading when the file is under the threshold, already fully
    /// staged, or has less than one chunk left. It also returns false when the server answers a
    /// range request with a full 200 response. It returns true after the segments have been merged
    /// into the .part file.
    /// </summary>
    public static bool Fetch(Entry f, string stage, System.Uri endpoint,
        Func<System.Uri, System.Net.HttpWebRequest> request, CancellationToken cancel, Action<long> progress)
    {
        string final = System.IO.Path.Combine(stage, f.sha256);
        string staged = final + ".part";
        long prefix = System.IO.File.Exists(staged) ? new FileInfo(staged).Length : 0;
        if (f.size < Threshold || prefix >= f.size || f.size - prefix < Chunk) return false;
        var pieces = new List<Part>();
        object gate = new object();
        for (long start = 0; start < f.size; start += Chunk)
        {
            long end = Math.Min(f.size, start + Chunk) - 1;
            if (end < prefix) continue;
            Part part = new Part { Start = start, End = end, Path = PathFor(stage, f, start, end) };
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(part.Path));
            part.Have = System.IO.File.Exists(part.Path) ? new FileInfo(part.Path).Length : 0;
            // A segment longer than its chunk can't be valid, so it is deleted and restarted.
            if (part.Have > part.Length) { System.IO.File.Delete(part.Path); part.Have = 0; }
            // Bytes of this chunk already inside the staged prefix are copied into its segment
            // first, so every segment begins at its chunk's Start. Example: a 10 MiB prefix and a
            // chunk at 8 MiB give preserved = 2 MiB, read from staged offset 8 MiB.
            long preserved = Math.Max(0, Math.Min(part.Length, prefix - start));
            if (part.Have < preserved)
            {
                using (FileStream input = System.IO.File.OpenRead(staged))
                using (FileStream output = new FileStream(part.Path, FileMode.OpenOrCreate, FileAccess.Write))
                {
                    input.Position = start + part.Have;
                    output.Position = part.Have;
                    byte[] buffer = new byte[256 * 1024];
                    while (part.Have < preserved)
                    {
                        cancel.ThrowIfCancellationRequested();
                        int read = input.Read(buffer, 0, (int)Math.Min(buffer.Length, preserved - part.Have));
                        if (read == 0) throw new EndOfStreamException();
                        output.Write(buffer, 0, read); part.Have += read;
                    }
                    // Flush(true) pushes the copied bytes to disk before the part is counted as
                    // holding them.
                    output.Flush(true);
                }
            }
            pieces.Add(part);
        }
        // Progress is the prefix plus each part's bytes beyond its preserved share. It is summed
        // under gate because parts update from several threads.
        Action<Part, long> update = (part, have) => { lock (gate)
        {
            part.Have = have;
            progress(prefix + pieces.Sum(p => Math.Max(0, p.Have - Math.Max(0, Math.Min(p.Length, prefix - p.Start)))));
        } };
        // Reports the starting total once, before any request is made.
        if (pieces.Count > 0) update(pieces[0], pieces[0].Have);
        var pending = pieces.Where(p => p.Have < p.Length);
        int fallback = 0;
        Parallel.ForEach(pending, new ParallelOptions { MaxDegreeOfParallelism = 4, CancellationToken = cancel }, part =>
        {
            // Once any part has seen a 200 response, the remaining parts are skipped.
            if (Interlocked.CompareExchange(ref fallback, 0, 0) != 0) return;
            cancel.ThrowIfCancellationRequested();
            long attemptStart = part.Have;
            var req = request(new System.Uri(endpoint, "objects/" + f.sha256));
            req.KeepAlive = true; req.ServicePoint.ConnectionLimit = 8;
            // Compression is turned off so that offsets in the response body match offsets in the
            // file.
            req.AutomaticDecompression = System.Net.DecompressionMethods.None;
            req.Headers[System.Net.HttpRequestHeader.AcceptEncoding] = "identity";
            req.AddRange(part.Start + attemptStart, part.End);
            // Aborting the request on cancellation unblocks a waiting GetResponse or Read.
            using (cancel.Register(() => req.Abort()))
            using (var response = (System.Net.HttpWebResponse)req.GetResponse())
            {
                // A 200 means the server ignored the Range header; the body is not read and Fetch
                // will return false.
                if (response.StatusCode == System.Net.HttpStatusCode.OK) { Interlocked.Exchange(ref fallback, 1); return; }
                // Content-Range must echo exactly the requested start, end and total; otherwise
                // the bytes could land at the wrong offsets.
                var m = Regex.Match(response.Headers["Content-Range"] ?? "", @"^bytes (\d+)-(\d+)/(\d+)$");
                long begin, finish, whole;
                if (response.StatusCode != System.Net.HttpStatusCode.PartialContent || !m.Success ||
                    !long.TryParse(m.Groups[1].Value, out begin) || !long.TryParse(m.Groups[2].Value, out finish) ||
                    !long.TryParse(m.Groups[3].Value, out whole) || begin != part.Start + attemptStart || finish != part.End || whole != f.size)
                    throw new InvalidDataException("O servidor não confirmou a parte solicitada.");
                using (Stream input = response.GetResponseStream())
                using (FileStream output = new FileStream(part.Path, attemptStart == 0 ? FileMode.Create : FileMode.Append, FileAccess.Write))
                {
                    byte[] buffer = new byte[256 * 1024];
                    long offset = attemptStart;
                    int read;
                    while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        cancel.ThrowIfCancellationRequested();
                        offset += read;
                        // Stops before writing past the end of the chunk.
                        if (offset > part.Length) throw new InvalidDataException("Tamanho de parte incorreto.");
                        output.Write(buffer, 0, read); update(part, offset);
                    }
                    output.Flush(true);
                }
            }
            // A stream that ended early leaves its segment on disk and raises a network-style
            // error, so a later attempt resumes from Have.
            if (part.Have != part.Length) throw new System.Net.WebException("Conexão interrompida. Retomando a parte pendente.", System.Net.WebExceptionStatus.ReceiveFailure);
        });
        if (fallback != 0) return false;
        // Parts are in ascending order, and the first one starts at or before the end of the
        // staged data, so appending each in turn produces a contiguous file.
        using (FileStream output = new FileStream(staged, FileMode.OpenOrCreate, FileAccess.Write))
        {
            output.Position = output.Length;
            byte[] buffer = new byte[256 * 1024];
            foreach (Part part in pieces)
            {
                cancel.ThrowIfCancellationRequested();
                // Skips bytes the .part file already has; for example, 10 MiB staged and a part at
                // 8 MiB skip 2 MiB.
                long skip = Math.Max(0, output.Position - part.Start);
                if (skip < part.Length) using (FileStream input = System.IO.File.OpenRead(part.Path))
                {
                    input.Position = skip; long left = part.Length - skip;
                    while (left > 0)
                    {
                        cancel.ThrowIfCancellationRequested();
                        int read = input.Read(buffer, 0, (int)Math.Min(buffer.Length, left));
                        if (read == 0) throw new EndOfStreamException();
                        output.Write(buffer, 0, read); left -= read;
                    }
                }
                output.Flush(true);
                // Each segment is deleted only after its bytes are flushed, so a stop during the
                // merge leaves either the segment or its bytes in the .part file.
                if (System.IO.File.Exists(part.Path)) System.IO.File.Delete(part.Path);
            }
        }
        return true;
    }
}
