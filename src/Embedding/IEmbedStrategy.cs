using System;

namespace TorteFen.Embedding;

/// <summary>How an app window is embedded in its tab's container.</summary>
public enum EmbedStrategyType
{
    Reparent,
    PositionSync,
}

/// <summary>
/// An embedding the host keeps per tab: it tells which kind it is, undoes itself, and reports
/// whether the embedded window shows.
/// </summary>
public interface IEmbedStrategy
{
    EmbedStrategyType Type { get; }

    void Detach(IntPtr appHwnd);

    bool IsHealthy(IntPtr appHwnd);
}
