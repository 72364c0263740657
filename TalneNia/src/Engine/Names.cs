/*
 * Turns any name into a folder name: invalid filename characters become underscores, then
 * surrounding spaces and trailing dots are removed.
 */
namespace TalneNia.Engine;

public static class Names
{
    public static string SafeFolder(string name)
    {
        var bad = Path.GetInvalidFileNameChars();
        var s = new string(name.Select(c => bad.Contains(c) ? '_' : c).ToArray()).Trim().TrimEnd('.');
        // An empty result becomes "_", so "..." gives "_"; anything else is cut to at most 80
        // characters.
        return s.Length == 0 ? "_" : s[..Math.Min(80, s.Length)];
    }
}
