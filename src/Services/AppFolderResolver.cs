/*
 * Gives each tool that writes files of its own a folder under the user's local application data,
 * in the same "velnero" folder that the CYBR report files and the crash log use. The folder is
 * created on request and its full path returned.
 */
namespace ValbeRia.Services;

/// <summary>
/// Folder names under the app's local data folder, one per tool.
/// </summary>
internal static class AppFolderNames
{
    internal const string Mapr = "mapr";
    internal const string Captures = "captures";
}

internal static class AppFolderResolver
{
    /// <summary>
    /// Returns %LOCALAPPDATA%\velnero\folderName, creating it when missing; an existing folder and
    /// its files are left as they are.
    /// </summary>
    internal static string CreateAppFolder(string folderName)
    {
        string path = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "velnero",
            folderName);
        Directory.CreateDirectory(path);
        return path;
    }
}
