/*
 * Pairs a parsed JSON element with its IDE name, session path and start/end offsets.
 */
using System.Text.Json;

namespace TorteFen.Replay.Core;
public sealed record RawEntry(JsonElement Json, string IdeName, string SessionPath, long OffsetStart, long OffsetEnd);
