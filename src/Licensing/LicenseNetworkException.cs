/*
 * Raised by the license service for failed or rejected server exchanges, optionally wrapping the
 * underlying cause.
 */
namespace TorteFen.Licensing;

public sealed class LicenseNetworkException : Exception
{
    public LicenseNetworkException(string message, Exception innerException)
        : base(message, innerException)
    {
    }

    public LicenseNetworkException(string message)
        : base(message)
    {
    }
}
