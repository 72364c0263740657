namespace TalneNia.Engine;

/// <summary>
/// Running totals of bytes received from and sent to phones.
/// </summary>
public static class NetStats
{
    public static long Received;
    public static long Sent;

    /// <summary>
    /// Interlocked so concurrent requests never lose counts; a negative n lowers the total.
    /// </summary>
    public static void PhoneReceived(int n) => Interlocked.Add(ref Received, n);

    public static void PhoneSent(int n) => Interlocked.Add(ref Sent, n);
}
