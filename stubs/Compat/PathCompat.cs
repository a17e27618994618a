// Stand-in for Path.IsPathFullyQualified, which net48 lacks: Windows rules on Windows (drive and
// separator, or a \\ or \\?\ prefix), otherwise a path rooted at /.


namespace System.IO;

internal static class PathCompat
{
    extension(Path)
    {
        public static bool IsPathFullyQualified(string path)
        {
            if (Path.DirectorySeparatorChar == '/') return path.StartsWith("/", StringComparison.Ordinal);
            if (path.Length >= 2 && path[0] is '\\' or '/' && path[1] is '\\' or '/') return true;
            return path.Length >= 3 && char.IsLetter(path[0]) && path[1] == ':' && path[2] is '\\' or '/';
        }
    }
}
