/*
 * Reads the server id from the command line in either "--server id" or "--server=id" form,
 * matching the flag case-sensitively.
 */
using CyvoBex.Licensing;

/// <summary>Gói theo server: `--server=id` hoặc `--server id` trên command line của .exe.</summary>
internal static class ServerArg
{
    public const string Name = "--server";

    public static string Parse(string[] args)
    {
        if (args == null) return null;
        for (int i = 0; i < args.Length; i++)
        {
            string v;
            if (args[i] == Name) v = i + 1 < args.Length ? args[i + 1] : null;
            else if (args[i] != null && args[i].StartsWith(Name + "=", StringComparison.Ordinal)) v = args[i].Substring(Name.Length + 1);
            else continue;
            // The first matching argument decides: if its value fails ServerIds.IsValid, the
            // result is null and later arguments are not checked.
            return ServerIds.IsValid(v) ? v : null;
        }
        return null;
    }
}
