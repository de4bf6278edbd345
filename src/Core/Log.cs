using System.IO;

namespace VdiClient.Core;

/// <summary>
/// Журнал клиента: client.log в %LOCALAPPDATA%\VDI Client. Пишет, только пока
/// включён (программа запущена с --log), и никогда не бросает исключений.
/// </summary>
public static class Log
{
    private static readonly object Lock = new();

    public static bool Enabled { get; set; }

    public static string Folder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VDI Client");

    public static void Info(string message)
    {
        if (!Enabled) return;
        try
        {
            lock (Lock)
            {
                Directory.CreateDirectory(Folder);
                File.AppendAllText(Path.Combine(Folder, "client.log"),
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {message}{Environment.NewLine}");
            }
        }
        catch (Exception)
        {
            // Журнал не должен мешать работе.
        }
    }
}
