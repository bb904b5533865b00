using System;

namespace DrunkAtWork.Networking;

/// <summary>Reads the value that follows a launch argument.</summary>
internal static class CommandLine
{
    public static string Value(string key)
    {
        var args = Environment.GetCommandLineArgs();
        // Stops one short of the end, so a key given last with no value returns empty.
        for (var i = 0; i < args.Length - 1; i++)
            if (args[i] == key) return args[i + 1];
        return string.Empty;
    }
}
