namespace TorteFen.Licensing.Internal;

/// <summary>
/// Key segments: the Tail as a first value plus per-step deltas, and the byte-complemented, reversed Body.
/// </summary>
internal static class DeltaSeries
{
    /// <summary>
    /// PrimaryTail holds a start value followed by deltas; SecondaryBody is read reversed and
    /// bit-complemented.
    /// </summary>
    internal static readonly int[] PrimaryTail = new[] { 178, -145, 135, -91, -49, -12, 202, 18 };
    internal static readonly byte[] SecondaryBody = new byte[] { 21, 224, 87, 56, 164, 6, 230, 105, 209, 76, 246 };
}
