namespace TorteFen.Sync.Antigravity
{
    /// <summary>
    /// In-process holder of the running Antigravity language server's credentials, filled by
    /// AntigravityCredentialPoller and cleared when the Antigravity tab goes away. Thread-safe.
    /// </summary>
    public sealed class AntigravityCredentialCache
    {
        private readonly object _lock = new();
        private AntigravityLsCredentials? _credentials;
        private string? _logDir;

        public bool IsEmpty
        {
            get { lock (_lock) return _credentials is null; }
        }

        public void Store(AntigravityLsCredentials creds, string logDir)
        {
            ArgumentNullException.ThrowIfNull(creds);
            lock (_lock)
            {
                _credentials = creds;
                _logDir = logDir;
            }
        }

        public void Invalidate()
        {
            lock (_lock)
            {
                _credentials = null;
                _logDir = null;
            }
        }
    }
}
