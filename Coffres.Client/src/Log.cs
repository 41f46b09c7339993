namespace Coffres.Client;

public static class Log
{
    private static readonly object Lock = new();

    // Journal de diagnostic : chaque message y est inscrit avec la date et la version,
    // suivi, le cas échéant, du type et du message de l'exception.
    public static void Write(string message, Exception? ex = null)
    {
        try
        {
            // Serialises writers across threads so rotation and append never interleave.
            lock (Lock)
            {
                Directory.CreateDirectory(AppState.Folder);
                var path = Path.Combine(AppState.Folder, "journal.txt");
                // Past 200,000 bytes the journal becomes journal.txt.ancien, replacing any earlier
                // one, so at most two files are kept.
                if (File.Exists(path) && new FileInfo(path).Length > 200_000)
                    File.Move(path, path + ".ancien", true);

                string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [v{AppState.Version}] {message}";
                if (ex != null) line += " | " + ex.GetType().Name + ": " + ex.Message;
                File.AppendAllText(path, line + Environment.NewLine);
            }
        }
        catch { /* le journal ne doit jamais faire planter l'appli */ }
    }
}
