using System.Collections.Generic;

namespace TorteFen.Sync.Antigravity;

/// <summary>
/// Accumulated across the single-pass walk. Mirrors the Python <c>summary</c> dict.
/// </summary>
internal sealed class AntigravityTldrSummary
{
    /// <summary>
    /// Set once from the first non-empty user message and never overwritten.
    /// </summary>
    public string? UserRequest { get; set; }
    public List<string> FilesWritten { get; } = new();
    public List<string> FilesEdited { get; } = new();
    public List<string> Artifacts { get; } = new();
    public List<string> Commands { get; } = new();
    public int Errors { get; set; }
    /// <summary>
    /// Role of the last rendered step, either "user" or "assistant"; null if neither appeared.
    /// </summary>
    public string? Final { get; set; }
}
