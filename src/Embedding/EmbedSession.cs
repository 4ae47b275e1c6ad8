/*
 * Bundles an embedded process, its embed strategy and DPI, all set at initialization.
 */
using TorteFen.Process;

namespace TorteFen.Embedding;

public sealed class EmbedSession
{
    public ProcessInfo ProcessInfo { get; init; } = null!;

    public IEmbedStrategy Strategy { get; init; } = null!;

    public uint EmbedDpi { get; init; }
}
