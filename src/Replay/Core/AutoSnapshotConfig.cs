using System;

namespace TorteFen.Replay.Core
{
    /// <summary>
    /// 네트워크 없는 주기적 자동 스냅샷 정책.
    /// Enabled=false 가 기본값 — 사용자 명시적 옵트인 필요.
    /// </summary>
    public sealed record AutoSnapshotConfig(
        bool Enabled,
        int IntervalMinutes,  // 1~240분 클램프
        int RetentionDays,    // KeepAll=false 일 때만 자동 제거
        bool KeepAll)         // true 이면 RetentionDays 무시
    {
        /// <summary>기본 정책: 꺼짐, 30분 간격, 30일 보존.</summary>
        public static readonly AutoSnapshotConfig Default = new(false, 30, 30, false);

        /// <summary>IntervalMinutes 를 [1, 240] 으로 클램프한 유효 간격.</summary>
        public TimeSpan EffectiveInterval =>
            TimeSpan.FromMinutes(Math.Clamp(IntervalMinutes, 1, 240));
    }
}
