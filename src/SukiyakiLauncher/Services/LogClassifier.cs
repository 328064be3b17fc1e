using SukiyakiLauncher.Models;

namespace SukiyakiLauncher.Services;

/// <summary>
/// Decides how severe an output line should look in the status log. The game's error-looking
/// output deserves to be visible without anyone spelling out what an "error" is, and without
/// the whole stderr stream turning red (engine chatter goes to stderr too).
///
/// Deliberately conservative, because the wrong thing is to cry wolf: an <c>ERROR</c> tag is
/// treated as an error even on stdout (the game logs there too), while the generic
/// "usually means something is wrong" reading applies only to stderr. Known one-line phrasings
/// per game are added explicitly — see <see cref="ClassifyShplong"/>.
/// </summary>
public static class LogClassifier
{
    public static LogSeverity Classify(string line, bool fromStderr, GameDefinition? game = null)
    {
        // A null line counts as empty, so it is Normal on stdout and Warning on stderr. Leading
        // whitespace is dropped so indented heads still match.
        var s = (line ?? "").TrimStart();

        // Game-specific phrasings first: a known game's marker is not ambiguous, so it beats
        // the generic engine heads (Shplong prints its crashes without any "ERROR:" tag).
        if (game is not null && ClassifyGame(game, s) is { } byGame) { return byGame; }

        // Engine/game heads are an explicit statement of a problem — on either stream.
        // Only ALL-CAPS forms are matched.
        if (s.StartsWith("ERROR:", StringComparison.Ordinal)
            || s.StartsWith("SCRIPT ERROR:", StringComparison.Ordinal)
            || s.StartsWith("USER ERROR:", StringComparison.Ordinal)
            || s.StartsWith("FATAL:", StringComparison.Ordinal))
        {
            return LogSeverity.Error;
        }

        // This is checked only after the error heads. "USER WARNING:" doesn't start with
        // "WARNING:", so both have to be listed.
        if (s.StartsWith("WARNING:", StringComparison.Ordinal) || s.StartsWith("USER WARNING:", StringComparison.Ordinal))
        {
            return LogSeverity.Warning;
        }

        // Anything else on stdout is ordinary game output.
        if (!fromStderr) return LogSeverity.Normal;

        // stderr without a recognised head: call attention to it, but don't presume an error.
        return LogSeverity.Warning;
    }

    /// <summary>
    /// This is an exact, case-sensitive match on the id. Any other game gets null and falls to the
    /// generic rules.
    /// </summary>
    private static LogSeverity? ClassifyGame(GameDefinition game, string s) => game.Id switch
    {
        "shplong" => ClassifyShplong(s),
        _ => null,
    };

    // Shplong's known phrasings: crashes, a failed Vulkan start and refusals are errors; a
    // failure or warning word is a warning. Anything else falls back to the generic heads.
    private static LogSeverity? ClassifyShplong(string s)
    {
        if (s.StartsWith("Unhandled exception", StringComparison.Ordinal) || s.Contains("FATAL", StringComparison.Ordinal))
            return LogSeverity.Error;
        // This has to come before the generic "failed" test below, or a Vulkan start failure would
        // only rate a warning.
        if (s.StartsWith("[vk]", StringComparison.OrdinalIgnoreCase) && s.Contains("failed", StringComparison.OrdinalIgnoreCase))
            return LogSeverity.Error;                                        // Vulkan missing
        if (s.Contains("REFUSED", StringComparison.Ordinal))
            return LogSeverity.Error;
        // "failed" ignores case, while "FAIL " needs the capitals and the trailing space, so
        // "FAILURE" alone doesn't match.
        if (s.Contains("failed", StringComparison.OrdinalIgnoreCase) || s.Contains("FAIL ", StringComparison.Ordinal) ||
            s.StartsWith("warn:", StringComparison.OrdinalIgnoreCase))
            return LogSeverity.Warning;
        return null;
    }
}
