/*
 * Appends one INFO line, stamped with the UTC time in round-trip format, to launcher.log under the
 * local application data folder. It creates the folder first and drops I/O or access errors.
 */
using System.IO;

namespace ZalmeLix;

internal static class AppLog
{
    public static void Info(string message)
    {
        var logFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GardemexScienceLabs", "launcher.log");
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(logFile)!);
            File.AppendAllText(logFile, $"{DateTimeOffset.UtcNow:O} INFO {message}{Environment.NewLine}");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
