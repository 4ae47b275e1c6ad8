/*
 * A three-way workspace match result, where NoSignals is kept apart from NoMatch.
 */
namespace TorteFen.Sync.Antigravity;

internal enum AntigravityWorkspaceMatch
{
	Match,
	NoMatch,
	NoSignals,
}
