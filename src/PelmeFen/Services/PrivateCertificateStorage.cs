namespace PelmeFen.Services;

/// <summary>
/// Folders that hold certificate private keys.
/// </summary>
public static class PrivateCertificateStorage
{
    /// <summary>
    /// Creates the folder, restricted to its owner (0700) before any key is written into it.
    /// </summary>
    public static void Prepare(string directory)
    {
        Directory.CreateDirectory(directory);
        if (OperatingSystem.IsLinux()) File.SetUnixFileMode(directory, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }
}
