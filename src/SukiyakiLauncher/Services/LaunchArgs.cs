using System.Text;

namespace SukiyakiLauncher.Services;

/// <summary>Turns the free-text launch flags of the settings into arguments.</summary>
public static class LaunchArgs
{
    /// <summary>Splits on white space; a double-quoted group stays one argument (without
    /// its quotes), so a path with spaces can be passed.</summary>
    public static IReadOnlyList<string> Split(string? flags)
    {
        var args = new List<string>();
        var current = new StringBuilder();
        var inQuotes = false;
        var hasArg = false;
        foreach (var c in flags ?? "")
        {
            if (c == '"')
            {
                inQuotes = !inQuotes;
                hasArg = true;
            }
            else if (char.IsWhiteSpace(c) && !inQuotes)
            {
                if (hasArg) args.Add(current.ToString());
                current.Clear();
                hasArg = false;
            }
            else
            {
                current.Append(c);
                hasArg = true;
            }
        }
        if (hasArg) args.Add(current.ToString());
        return args;
    }
}
