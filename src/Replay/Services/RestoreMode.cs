/*
 * Holds three restore modes and a separate pre/post direction; ViewOnly and Pre are the defaults.
 */
namespace TorteFen.Replay.Services;

public enum RestoreMode
{
	ViewOnly,
	HardReplace,
	NewFolder,
}

public enum RestoreDirection
{
	Pre,
	Post,
}
