namespace TorteFen.Sync.Antigravity
{
    /// <summary>
    /// HTTP listen port and CSRF token of the running Antigravity language server.
    /// </summary>
    public sealed record AntigravityLsCredentials(int Port, string CsrfToken);
}
