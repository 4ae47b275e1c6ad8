namespace TorteFen.Licensing.Internal;

/// <summary>
/// Key-composition constants: the hex Tail tag, the pad byte and the packed 16-bit key segment.
/// </summary>
internal static class SessionTags
{
    /// <summary>
    /// Hex text; the dashes are removed before the eight byte pairs are parsed.
    /// </summary>
    internal const string PrimaryTag = "844dc479-b51d-125d";
    internal const byte SecondaryPivot = 132;
    internal static readonly ushort[] SecondaryPacked = new ushort[] { 8626, 19880, 4124, 60634 };
}
