namespace TorteFen.Replay.Core
{
    /// <summary>
    /// 파일 단위 편집 연산 (생성 / 삭제 / 문자열 치환).
    /// </summary>
    public sealed record EditOp(
        string FilePath,
        string OldString,
        string NewString,
        EditOpType OpType);
}
