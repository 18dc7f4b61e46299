/*
 * Writes files so that a crash or power loss leaves either the old or the new content, and appends
 * log lines that are forced to disk one line at a time. WriteAllText writes a sibling ".tmp" file,
 * flushes it to disk and moves it over the target, and ReadAllTextSafe falls back to that ".tmp"
 * file when the target is absent. Append streams stay open in a shared cache between calls until
 * CloseAppend or CloseAll releases them. One lock serializes writes, appends and closes across all
 * paths. ReadAllLinesShared opens with permissive sharing so it can read a file another process
 * still holds open.
 */
namespace TalveLor.Core.Persistence;

/// <summary>전원·충돌 안전 파일 쓰기. FileOps.swift 선별 이식.</summary>
public static class AtomicFile
{
    /// <summary>
    /// Open append streams keyed by path; keys compare case-insensitively, so "Log.txt" and
    /// "log.txt" share one handle.
    /// </summary>
    private static readonly Dictionary<string, FileStream> Appenders =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Guards Appenders and the temp-then-move sequence.
    /// </summary>
    private static readonly object Sync = new();

    /// <summary>임시 파일에 쓴 뒤 교체. 전원이 나가도 옛 파일이 남는다.</summary>
    public static void WriteAllText(string path, string contents)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        // ReadAllTextSafe looks for this same name when the target file is missing.
        string temp = path + ".tmp";
        string? dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }
        lock (Sync)
        {
            using (FileStream fs = new(temp, FileMode.Create, FileAccess.Write, FileShare.None))
            using (StreamWriter w = new(fs, new System.Text.UTF8Encoding(false)))
            {
                w.Write(contents);
                w.Flush();
                // Pushes the bytes to the physical disk before the move, so the file renamed into
                // place is already complete.
                fs.Flush(flushToDisk: true);
            }
            // If the process dies before this line, the old target is untouched and the new
            // content sits in the ".tmp" file.
            File.Move(temp, path, overwrite: true);
        }
    }

    /// <summary>한 줄 붙이고 즉시 내린다. 실패하면 예외를 던진다.</summary>
    public static void AppendLine(string path, string line)
    {
        Exception? error;
        if (!TryAppendLine(path, line, out error))
        {
            // error is set whenever TryAppendLine returns false, because false is reached only
            // after a catch has stored the exception.
            throw error!;
        }
    }

    /// <summary>붙이기 시도. 실패하면 예외를 error에 담고 false로 알린다.
    /// 기록 실패가 감지 전체를 끊어서는 안 된다.</summary>
    public static bool TryAppendLine(string path, string line, out Exception? error)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        error = null;
        lock (Sync)
        {
            // A failure drops the cached stream, so the second pass reopens the file. For example,
            // a disposed cached handle throws ObjectDisposedException on pass 0 and pass 1 appends
            // through a fresh stream.
            for (int attempt = 0; attempt < 2; attempt++)
            {
                try
                {
                    FileStream? fs;
                    if (!Appenders.TryGetValue(path, out fs))
                    {
                        string? dir = Path.GetDirectoryName(path);
                        if (!string.IsNullOrEmpty(dir))
                        {
                            Directory.CreateDirectory(dir);
                        }
                        // FileShare.Read lets other readers open the file while this handle stays
                        // cached.
                        fs = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read);
                        Appenders[path] = fs;
                    }
                    byte[] bytes = System.Text.Encoding.UTF8.GetBytes(line + Environment.NewLine);
                    fs.Write(bytes, 0, bytes.Length);
                    fs.Flush(flushToDisk: true);
                    return true;
                }
                catch (Exception ex) when (
                    ex is IOException || ex is UnauthorizedAccessException
                    || ex is ObjectDisposedException || ex is NotSupportedException)
                {
                    // Only these four exception types are caught; any other type propagates to the
                    // caller, even from TryAppendLine.
                    error = ex;
                    FileStream? stale;
                    if (Appenders.Remove(path, out stale))
                    {
                        try { stale.Dispose(); } catch (IOException) { }
                    }
                }
            }
            // Both passes failed; error holds the exception from the second pass.
            return false;
        }
    }

    /// <summary>이 한 경로만 닫고 핸들을 놓는다.</summary>
    public static void CloseAppend(string path)
    {
        lock (Sync)
        {
            FileStream? fs;
            if (Appenders.Remove(path, out fs))
            {
                // A failed flush is ignored so that the handle is still released.
                try { fs.Flush(flushToDisk: true); } catch (IOException) { }
                fs.Dispose();
            }
        }
    }

    /// <summary>측정이 끝나 핸들을 쥐고 있을 이유가 없을 때 닫는다.
    /// 잡고 있으면 측정 도구가 같은 파일을 쓰지 못한다.</summary>
    public static void CloseAll()
    {
        lock (Sync)
        {
            foreach (FileStream fs in Appenders.Values)
            {
                try { fs.Flush(flushToDisk: true); } catch (IOException) { }
                fs.Dispose();
            }
            // The dictionary is cleared only after the loop, because removing entries during the
            // foreach would throw.
            Appenders.Clear();
        }
    }

    /// <summary>다른 프로세스가 쓰는 파일도 열어 본다(측정용).</summary>
    public static string[] ReadAllLinesShared(string path)
    {
        var lines = new List<string>();
        // ReadWrite and Delete sharing let this open succeed while a writer, such as a cached
        // append stream, holds the file.
        using (FileStream fs = new(path, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete))
        using (StreamReader r = new(fs, new System.Text.UTF8Encoding(false)))
        {
            while (r.ReadLine() is { } line)
            {
                lines.Add(line);
            }
        }
        return lines.ToArray();
    }

    /// <summary>
    /// Returns the target's text if it exists, otherwise the leftover ".tmp" from an interrupted
    /// WriteAllText, otherwise null.
    /// </summary>
    public static string? ReadAllTextSafe(string path)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        if (File.Exists(path))
        {
            return File.ReadAllText(path, System.Text.Encoding.UTF8);
        }
        string recovery = path + ".tmp";
        if (File.Exists(recovery))
        {
            return File.ReadAllText(recovery, System.Text.Encoding.UTF8);
        }
        return null;
    }
}
