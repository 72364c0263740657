/*
 * Accepts only strings of exactly 64 lowercase hex digits; null, uppercase or other lengths fail.
 */
namespace TalneNia.Engine;

public static class Hashes
{
    public static bool IsHash(string? s) => s is { Length: 64 } && s.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');
}
