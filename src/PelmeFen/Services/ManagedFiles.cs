using System.Text;

namespace PelmeFen.Services;

/// <summary>
/// Paths and writes for files the panel manages. A Windows root such as C:\Sites keeps Windows
/// rules on every machine, because Windows plans are previewed in Simulation on Linux too.
/// </summary>
public static class ManagedFiles
{
    public static string Child(string root, string relative)
    {
        var windows = root.Length >= 2 && root[1] == ':' || root.StartsWith(@"\\");
        char separator = windows ? '\\' : '/';
        var parts = new List<string>(root.Replace('\\', '/').TrimEnd('/').Split('/'));
        var baseCount = parts.Count;
        foreach (var part in relative.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            if (part == ".") continue;
            if (part == "..")
            {
                if (parts.Count == baseCount) throw new InvalidOperationException("The path must stay below its managed root.");
                parts.RemoveAt(parts.Count - 1);
            }
            else if (part.Contains(':') && windows || part.Contains('\0')) throw new InvalidOperationException("The path must stay below its managed root.");
            else parts.Add(part);
        }
        var path = string.Join(separator, parts);
        return path.Length == 0 ? separator.ToString() : path;
    }

    /// <summary>
    /// UTF-8 without a BOM. A secret file is created readable by its owner only (0600).
    /// </summary>
    public static async Task WriteAsync(string path, string contents, bool secret = false)
    {
        var options = new FileStreamOptions { Mode = FileMode.Create, Access = FileAccess.Write };
        if (secret && !OperatingSystem.IsWindows()) options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        await using (var stream = new FileStream(path, options))
            await stream.WriteAsync(new UTF8Encoding(false).GetBytes(contents));
        if (secret && !OperatingSystem.IsWindows()) File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
    }
}
