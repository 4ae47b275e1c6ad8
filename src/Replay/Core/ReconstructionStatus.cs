/*
 * Three reconstruction outcomes; Verified is zero, so an unset value reads as Verified.
 */
namespace TorteFen.Replay.Core;

public enum ReconstructionStatus
{
    Verified,
    Uncertain,
    Unreconstructable,
}
