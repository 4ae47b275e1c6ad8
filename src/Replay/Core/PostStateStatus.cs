/*
 * Two values for whether a post-state exists; Captured is zero, so it is the default.
 */
namespace TorteFen.Replay.Core;

public enum PostStateStatus
{
    Captured,
    Missing,
}
