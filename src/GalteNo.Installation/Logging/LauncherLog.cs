namespace GalteNo.Installation.Logging;

using System.Text;

// Day files under the user's LocalAppData.
public static class LauncherLog
{
    const string FilePrefix = "launcher-";
    const string Extension = ".log";

    public static string Folder =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "GalteNo",
            "logs");

    public static string TodayFile =>
        Path.Combine(Folder, $"{FilePrefix}{DateTime.Now:yyyyMMdd}{Extension}");

    // Reads yesterday's and today's files, so a restart right after midnight keeps the
    // before-and-after together.
    public static IReadOnlyList<string> ReadTail(int maxLines)
    {
        var lines = new List<string>();
        // Yesterday comes first so the merged list stays in time order and the tail keeps the
        // newest lines.
        foreach (var day in new[] { DateTime.Now.AddDays(-1), DateTime.Now })
        {
            var path = Path.Combine(Folder, $"{FilePrefix}{day:yyyyMMdd}{Extension}");

            try
            {
                if (!File.Exists(path))
                {
                    continue;
                }

                using var file = new FileStream(
                    path,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.ReadWrite);
                using var reader = new StreamReader(file, Encoding.UTF8);
                while (reader.ReadLine() is { } line)
                {
                    lines.Add(line);
                }
            }
            catch (IOException)
            {
                // The day file just disappeared; the other one still holds the end.
            }
        }

        // Keeps only the last maxLines lines; e.g. 500 lines with maxLines 200 returns lines 300
        // to 499.
        return lines.Count <= maxLines ? lines : lines.GetRange(lines.Count - maxLines, maxLines);
    }

    public static void DeleteOlderThan(int days)
    {
        try
        {
            foreach (var file in Directory.EnumerateFiles(Folder, $"{FilePrefix}*{Extension}"))
            {
                // Age is by last write time, not by the date in the name, so a file written just
                // after midnight survives one day longer.
                if (File.GetLastWriteTime(file) < DateTime.Now.AddDays(-days))
                {
                    File.Delete(file);
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Cleanup is opportunistic; a locked or missing folder is not an error to report.
        }
    }
}
