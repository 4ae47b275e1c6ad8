using TorteFen.Licensing.Models;

namespace TorteFen.Licensing;

/// <summary>The licence check as App, LicenseGate and the shell see it.</summary>
public interface ILicenseService
{
    LicenseStatus CurrentStatus { get; }
    LicenseCacheRecord? CurrentRecord { get; }
    Task InitializeAsync(CancellationToken ct = default);
    Task<LicenseStatus> ActivateAsync(string licenseKey, CancellationToken ct = default);
}
