using System;

namespace TorteFen.Licensing.Models;

/// <summary>
/// Per-feature gate state.
/// Each bit corresponds to a licensed feature flag.
/// </summary>
internal sealed record EncryptedLicenseState
{
    /// <summary>Bit 0: Write Mode / Continuity.</summary>
    public const int FlagWriteContinuity = 0x01;
    /// <summary>Bit 1: Provision MCP.</summary>
    public const int FlagProvisionMcp = 0x02;
    /// <summary>Bit 2: Snapshot Checkpoints.</summary>
    public const int FlagSnapshot = 0x04;
    /// <summary>Bit 3: Restore Checkpoints.</summary>
    public const int FlagRestore = 0x08;
    /// <summary>Bit 4: Save Checkpoints.</summary>
    public const int FlagSaveCheckpoint = 0x10;
    /// <summary>All feature flags combined.</summary>
    public const int FlagAll = 0x1F;
    /// <summary>
    /// Sentinel outside the feature bit range.
    /// </summary>
    public const int Uninitialized = -1;

    /// <summary>
    /// Bits of -1 sets every bit, including bits above FlagAll, so any flag tested against it
    /// passes.
    /// </summary>
    public static EncryptedLicenseState Permissive { get; } = new()
    {
        Bits = -1,
        HashValid = true,
        Validator = ValidGateValidator.Instance,
        EpochTicks = Environment.TickCount64,
    };

    /// <summary>
    /// Grants exactly the five defined feature bits, 0x1F.
    /// </summary>
    public static EncryptedLicenseState FromActive() => new()
    {
        Bits = FlagAll,
        HashValid = true,
        Validator = ValidGateValidator.Instance,
        EpochTicks = Environment.TickCount64,
    };

    /// <summary>
    /// Zero bits, failed hash and the always-false validator, so every feature check is denied.
    /// </summary>
    public static EncryptedLicenseState FromInvalid() => new()
    {
        Bits = 0,
        HashValid = false,
        Validator = InvalidGateValidator.Instance,
        EpochTicks = Environment.TickCount64,
    };

    public required int Bits { get; init; }
    public required bool HashValid { get; init; }
    public required IGateValidator Validator { get; init; }
    /// <summary>
    /// Taken from Environment.TickCount64, milliseconds since system start, so it is unaffected by
    /// wall-clock changes but not comparable across restarts.
    /// </summary>
    public required long EpochTicks { get; init; }
}

/// <summary>All features permitted — active license.</summary>
internal sealed class ValidGateValidator : IGateValidator
{
    /// <summary>
    /// Private constructor so Instance is the only object of this type.
    /// </summary>
    private ValidGateValidator()
    {
    }

    public static IGateValidator Instance { get; } = new ValidGateValidator();
    public bool IsValid(int featureFlag) => true;
}

/// <summary>No features permitted — inactive or invalid license.</summary>
internal sealed class InvalidGateValidator : IGateValidator
{
    private InvalidGateValidator()
    {
    }

    public static IGateValidator Instance { get; } = new InvalidGateValidator();
    public bool IsValid(int featureFlag) => false;
}
