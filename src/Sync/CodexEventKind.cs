/*
 * Lists the kinds of Codex event; Other is zero, so it is the default.
 */
namespace TorteFen.Sync;

public enum CodexEventKind
{
	Other,
	SessionMeta,
	TokenCount,
	UserMessage,
	AgentMessage,
	PatchApplyEnd,
	ExecCommandEnd,
	UpdatePlan,
	ViewImage,
	TaskStarted,
	TaskComplete,
}
