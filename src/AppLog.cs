/*
 * Appends timestamped lines tagged with AppInfo.Version to erros.log, in the same folder as
 * window.json, and swallows every failure.
 */
using System.IO;

namespace Norsania;

public static class AppLog
{
    public static void Write(string text)
    {
        try
        {
            Directory.CreateDirectory(WindowSettings.Folder);
            var path = Path.Combine(WindowSettings.Folder, "erros.log");
            // Once the log passes 1,000,000 bytes it is deleted and starts over with this entry.
            if (File.Exists(path) && new FileInfo(path).Length > 1_000_000) File.Delete(path);
            File.AppendAllText(path, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] v{AppInfo.Version} {text}\r\n");
        }
        catch
        {
            // diagnóstico não pode interromper o atendimento
        }
    }
}
