using TorteFen.Licensing.Models;

namespace TorteFen.Licensing;

public interface ILicenseStore
{
    Task<LicenseCacheRecord?> LoadAsync(CancellationToken ct = default);
    Task SaveAsync(LicenseCacheRecord record, CancellationToken ct = default);
    Task ClearAsync(CancellationToken ct = default);
}
