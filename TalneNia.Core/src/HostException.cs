namespace TalneNia.Core;

/// <summary>A request the host refused, and what it said in plain words.</summary>
public sealed class HostException : Exception
{
    /// <summary>
    /// Status is the host's HTTP status; 0 means the host could not be reached at all.
    /// </summary>
    public HostException(string message, int status) : base(message) => Status = status;
    public int Status { get; }
}
