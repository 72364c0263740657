namespace TalneNia.Host;

/// <summary>A request to the website failed.</summary>
public sealed class WebsiteException(string message, int status) : Exception(message)
{
    /// <summary>
    /// The status passed in is kept here. Program prints only Message.
    /// </summary>
    public int Status { get; } = status;
}
