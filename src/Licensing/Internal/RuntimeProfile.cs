namespace TorteFen.Licensing.Internal;

/// <summary>
/// Key-composition constants: the Head mask, the Tail value and the masked Head material.
/// </summary>
internal static class RuntimeProfile
{
    /// <summary>
    /// PrimaryHead bytes are XORed with this mask to recover the Head.
    /// </summary>
    internal const byte HeadMask = 90;
    internal const string SecondaryTail = "TcR5tR0SXQ==";
    internal static readonly byte[] PrimaryHead = new byte[] { 158, 126, 29, 206, 249, 83, 233, 116 };
}
