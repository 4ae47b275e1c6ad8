using TorteFen.Licensing.Models;

namespace TorteFen.Licensing;

public interface ILicenseApiClient
{
    Task<NonceResponse> RequestNonceAsync(CancellationToken ct = default);
    Task<ActivateResponse> ActivateAsync(string licenseKey, string hwid, int hwidLevel, CancellationToken ct = default);
    Task<SignedValidateResponse> ValidateAsync(string licenseKey, string hwid, string nonce, CancellationToken ct = default);
}
