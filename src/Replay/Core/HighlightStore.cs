using System;
using System.Text.Json.Serialization;

namespace TorteFen.Replay.Core
{
    /// <summary>
    /// 메시지 하이라이트 (색상 표기 + 간단 메모) 레코드.
    /// </summary>
    public sealed record Highlight(
        [property: JsonPropertyName("color")] string Color,
        [property: JsonPropertyName("note")] string Note,
        [property: JsonPropertyName("createdAt")] DateTime CreatedAt);

    /// <summary>
    /// highlights.json 에서 허용하는 하이라이트 색상 상수. (자유 문자열 대신 화이트리스트)
    /// </summary>
    public static class HighlightColors
    {
        public const string Yellow = "yellow";
        public const string Red = "red";
        public const string Green = "green";
        public const string Purple = "purple";

        /// <summary>
        /// Matching is exact and case-sensitive: "Yellow" or " red" is invalid.
        /// </summary>
        public static bool IsValid(string? color)
        {
            if (string.IsNullOrEmpty(color))
                return false;
            return color == Yellow || color == Red || color == Green || color == Purple;
        }

        /// <summary>
        /// Any invalid or missing colour falls back to Yellow instead of being rejected.
        /// </summary>
        public static string Normalize(string? color)
            => IsValid(color) ? color! : Yellow;
    }
}
