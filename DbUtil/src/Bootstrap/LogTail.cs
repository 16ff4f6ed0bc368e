/*
 * Cuts the daily log files down to a recent tail with a byte limit. ReadRecentLines collects the
 * raw lines of files matching LoggingBootstrap.FilePattern, oldest file first. BuildTail regroups
 * lines into timestamped entries, keeps those inside the window and then as many of the newest as
 * fit the byte limit. TryParseTimestamp spots an entry start with the logger's own
 * TimestampFormat.
 */
using System.Globalization;
using System.Text;

namespace Bootstrap;

/// <summary>Reads the newest entries of the file log written by LoggingBootstrap.</summary>
public static class LogTail
{
    public class LogSlice
    {
        public string Content { get; set; } = string.Empty;
        public int EntryCount { get; set; }
        public int ByteCount { get; set; }
        public bool Truncated { get; set; }
        public DateTimeOffset? FirstTimestamp { get; set; }
        public DateTimeOffset? LastTimestamp { get; set; }
    }

    /// <summary>The lines, oldest first, of the log files written to within the window.</summary>
    public static List<string> ReadRecentLines(string logDirectory, DateTimeOffset now, TimeSpan window)
    {
        var lines = new List<string>();
        if (!Directory.Exists(logDirectory)) return lines;
        // File names embed the date as yyyyMMdd, so sorting by name gives date order.
        // LastWriteTime is local time, so the cutoff is converted to local time before the
        // comparison.
        foreach (var file in new DirectoryInfo(logDirectory).GetFiles(LoggingBootstrap.FilePattern)
                     .Where(f => f.LastWriteTime >= (now - window).LocalDateTime)
                     .OrderBy(f => f.Name))
        {
            // The logger keeps today's file open for writing, so opening it without ReadWrite
            // sharing would fail.
            using var stream = new FileStream(file.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var reader = new StreamReader(stream);
            while (reader.ReadLine() is { } line) lines.Add(line);
        }
        return lines;
    }

    /// <summary>
    /// Groups lines into entries (a line that starts with a timestamp begins one), keeps those
    /// within the window and, when they exceed maxBytes, only the newest that fit.
    /// </summary>
    public static LogSlice BuildTail(List<string> lines, DateTimeOffset now, TimeSpan window, int maxBytes)
    {
        var entries = new List<(DateTimeOffset Time, string Text)>();
        foreach (var line in lines)
        {
            // Lines without a leading timestamp, such as the exception text the logger appends,
            // join the previous entry. Any lines before the first timestamp are dropped.
            if (TryParseTimestamp(line, out var time)) entries.Add((time, line));
            else if (entries.Count > 0) entries[^1] = (entries[^1].Time, entries[^1].Text + "\n" + line);
        }

        var recent = entries.Where(e => e.Time >= now - window && e.Time <= now).ToList();
        // Walks back from the newest entry, counting UTF-8 bytes plus one for the newline that
        // Content adds. With maxBytes 100 and entries of 60, 30 and 50 bytes, the newest two take
        // 51 + 31 = 82 bytes. The oldest would bring the total to 143, so two entries are kept and
        // Truncated is true. If the newest entry alone exceeds maxBytes, nothing is kept.
        int start = recent.Count, bytes = 0;
        for (; start > 0; start--)
        {
            int size = Encoding.UTF8.GetByteCount(recent[start - 1].Text) + 1;
            if (bytes + size > maxBytes) break;
            bytes += size;
        }
        var kept = recent[start..];

        return new LogSlice
        {
            Content = string.Concat(kept.Select(e => e.Text + "\n")),
            EntryCount = kept.Count,
            ByteCount = bytes,
            Truncated = kept.Count < recent.Count,
            FirstTimestamp = kept.Count > 0 ? kept[0].Time : null,
            LastTimestamp = kept.Count > 0 ? kept[^1].Time : null
        };
    }

    private static bool TryParseTimestamp(string line, out DateTimeOffset time)
    {
        time = default;
        int space = line.IndexOf(' ');
        return space > 0 && DateTimeOffset.TryParseExact(line[..space], LoggingBootstrap.TimestampFormat,
            CultureInfo.InvariantCulture, DateTimeStyles.None, out time);
    }
}
