namespace PrireTra.Desktop.Services;

/// <summary>
/// Where the program keeps its files: PRIRETRA_DATA_DIRECTORY when set, else the per-user local
/// application data folder.
/// </summary>
internal static class DataDirectory
{
    public static string Path => Environment.GetEnvironmentVariable("PRIRETRA_DATA_DIRECTORY")
        ?? System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PrireTra");

    public static string File(string name)
    {
        Directory.CreateDirectory(Path);
        return System.IO.Path.Combine(Path, name);
    }
}
