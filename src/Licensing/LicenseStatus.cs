namespace TorteFen.Licensing;

/// <summary>Outcome of the licence check, as LicenseService reports it.</summary>
public enum LicenseStatus
{
    Unknown = 0,
    NeedsActivation,
    Active,
    TrialActive,
    Expired,
    Revoked,
    HwidMismatch,
    NetworkRequired,
}
