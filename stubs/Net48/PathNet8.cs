// Thay cho Path.IsPathFullyQualified của .NET Core 2.1+: net48 không có.
// Windows: "C:\…", "\\server\…", "\\?\…"; Mono trên Linux: bắt đầu bằng "/".
internal static class PathNet8
{
    extension(Path)
    {
        public static bool IsPathFullyQualified(string path) =>
            Path.DirectorySeparatorChar == '/' ? path.StartsWith("/")
            : path.Length >= 2 && (Sep(path[0])
                ? path[1] == '?' || Sep(path[1])
                : path.Length >= 3 && path[1] == ':' && Sep(path[2]) && char.IsAsciiLetter(path[0]));
    }

    private static bool Sep(char c) => c is '\\' or '/';
}
