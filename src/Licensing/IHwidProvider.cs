namespace TorteFen.Licensing;

/// <summary>How much of the hardware identity could be read; its number is sent as hwid_level.</summary>
public enum HwidFallbackLevel
{
    Unknown,
    FullPrimary,
    MotherboardSubstituted,
    MachineGuidOnly,
}

public interface IHwidProvider
{
    string ComputeHwid();
    HwidFallbackLevel LastFallbackLevel { get; }
}
