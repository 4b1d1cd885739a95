/*
 * Each call rebuilds the log path under local application data, clears an oversized file, then
 * appends one timestamped line.
 */
using System;
using System.IO;

internal static class LauncherLog
{
    public static void Write(string message)
    {
        try
        {
            string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ALBETIA Games", "Bloodline Reborn", "logs");
            Directory.CreateDirectory(root);
            string file = Path.Combine(root, "launcher.log");
            // Checked before appending, so the file may pass the limit by one message until the
            // next call.
            if (File.Exists(file) && new FileInfo(file).Length > 1048576)
            {
                File.Delete(file);
            }
            File.AppendAllText(file, DateTime.UtcNow.ToString("o") + " " + message + Environment.NewLine);
        }
        catch
        {
        }
    }
}
