namespace TorteFen.Sync;

/// <summary>Coarse status buckets for MCP configure/provisioning outcomes.</summary>
public enum McpStatusKind
{
	/// <summary>
	/// Values follow member order; inserting a member renumbers those after it.
	/// </summary>
	Provisioning,

	Installing,

	Ready,

	Advisory,

	Warning,

	Error,
}
