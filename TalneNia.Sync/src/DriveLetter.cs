using System.Diagnostics;
using System.Linq;

namespace TalneNia.Sync;

/// <summary>
/// MAPPING THE ITEMS TO A DRIVE LETTER (P:, Q:, …)
///
/// A drive letter makes the folder reachable like a drive of its own.
///
/// The letter is created with SUBST: plain assignment, reversible by a
/// single command. No driver, no service.
/// </summary>
public static class DriveLetter
{
    /// <summary>The letter currently pointing at this item, if there is one.</summary>
    public static char? Current(string root)
    {
        // Normalized the same way as each listed target below, so "C:\X\" and "C:\X" compare
        // equal.
        var wanted = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        // "subst" with no arguments lists what is substituted right now: "P:\: => C:\…\TalneNia\Proto"
        foreach (var line in Run("subst").Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            // Lines without "=>" are skipped; the drive letter is the line's first character.
            var idx = line.IndexOf("=>", StringComparison.Ordinal);
            if (idx < 0) continue;
            var target = Path.TrimEndingDirectorySeparator(line[(idx + 2)..].Trim());
            if (string.Equals(target, wanted, StringComparison.OrdinalIgnoreCase))
                return char.ToUpperInvariant(line[0]);
        }
        return null;
    }

    /// <summary>
    /// Points a letter at the item, using an existing one if there already
    /// is one, otherwise a free one. Returns the letter (or null if none
    /// could be had, for example all letters are taken).
    /// </summary>
    public static char? Ensure(string root, char? preferred = null)
    {
        var existing = Current(root);
        if (existing.HasValue) return existing;

        var used = DriveInfo.GetDrives().Select(d => char.ToUpperInvariant(d.Name[0])).ToHashSet();
        var candidates = new List<char>();
        if (preferred.HasValue) candidates.Add(char.ToUpperInvariant(preferred.Value));
        // Only D to Z are tried, so A, B and C are never assigned.
        for (var c = 'Z'; c >= 'D'; c--) candidates.Add(c);     // Z downward, far from real drives

        foreach (var letter in candidates)
        {
            if (used.Contains(letter)) continue;
            // subst reports failure only in its output, so the mapping is read back below; a
            // letter that was taken in the meantime is passed over.
            Run("subst", $"{letter}: \"{Path.TrimEndingDirectorySeparator(Path.GetFullPath(root))}\"");
            var now = Current(root);
            if (now == letter) return now;
        }
        return null;
    }

    /// <summary>Removes a letter again (for example when the user switches it off).</summary>
    public static void Remove(char letter) => Run("subst", $"{char.ToUpperInvariant(letter)}: /D");

    private static string Run(string exe, string args = "")
    {
        var start = new ProcessStartInfo(exe, args) { UseShellExecute = false, CreateNoWindow = true,
                                                      RedirectStandardOutput = true, RedirectStandardError = true };
        // Standard output is read to the end before waiting, so a full output pipe cannot hold the
        // child up; the wait gives up after 10 seconds.
        using var p = Process.Start(start)!;
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit(10000);
        return output;
    }
}
