namespace TorteFen.Licensing.Internal;

/// <summary>
/// Key segments and offsets used to compose the verification key.
/// </summary>
internal static class FormatTable
{
    /// <summary>
    /// Offsets must match the arithmetic in ComposeKey or the fingerprint check fails.
    /// </summary>
    internal const int BodyStride = 7;
    internal const int HeadOffset = 51;
    internal static readonly int[] PrimaryBody = new[] { 150, 32, 263, 112, 227, 203, 73, 283 };
    internal static readonly byte[] SecondaryHead = new byte[] { 247, 87, 122, 199, 214 };
}
