namespace TorraNex.Desktop.Services;

using System;
using System.IO;

/// <summary>Resolves where the app stores its database. The data folder always lives inside the TorraNex install directory (not under AppData).</summary>
public static class AppPaths
{
    /// <summary>Installation root: the process base directory (where the executable runs from).</summary>
    public static string InstallRoot =>
        Path.GetFullPath(Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory));

    /// <summary>Folder that holds the database file.</summary>
    public static string DatabaseDirectory => Path.Combine(InstallRoot, "Database");

    /// <summary>
    /// For example &lt;install root&gt;/Database/torranex.db.
    /// </summary>
    public static string DatabasePath => Path.Combine(DatabaseDirectory, "torranex.db");

    /// <summary>
    /// CreateDirectory does nothing when the folder exists, so this can run on every start.
    /// </summary>
    public static void EnsureDataDirectory() => Directory.CreateDirectory(DatabaseDirectory);
}
