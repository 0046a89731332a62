/*
 * ContentRoot takes the directory of the process's main module, and falls back to
 * AppContext.BaseDirectory when that is unavailable or throws. Both results are trimmed of
 * trailing separators, so callers always get the same form.
 */
namespace ZhuBaoTool;

/// <summary>
/// 内容根目录：优先 exe 所在目录（便于与程序同文件夹放 img）；
/// 否则 ProgramData 下 Toolkit/单窗口完整版。
/// </summary>
internal static class AppPaths
{
    public static string ContentRoot
    {
        get
        {
            try
            {
                // MainModule may be null or may throw; either way control reaches the fallback
                // below.
                string? main = System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName;
                if (!string.IsNullOrEmpty(main))
                {
                    string? dir = Path.GetDirectoryName(main);
                    if (!string.IsNullOrEmpty(dir))
                        return dir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                }
            }
            catch
            {
                // ignored
            }

            // BaseDirectory normally ends with a separator, so it is trimmed to match the first
            // branch.
            return AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }
    }

    /// <summary>
    /// Only a path is computed on each access; nothing here creates the folder, and ResolveRoot
    /// returns it without checking that it exists.
    /// </summary>
    public static string DataRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "Toolkit", "单窗口完整版");

    /// <summary>优先 exe 同目录下已有 img/ 则用之；否则 DataRoot。</summary>
    public static string ResolveRoot()
    {
        string c = ContentRoot;
        if (Directory.Exists(Path.Combine(c, "img")))
            return c;
        return DataRoot;
    }
}
