namespace TorteFen.Licensing.Internal;

/// <summary>
/// Auxiliary tables: the digest of the assembled verification key and known-bad canary
/// signatures that prove the verify path rejects.
/// </summary>
internal static class ChecksumTable
{
    /// <summary>SHA-256 of the assembled Ed25519 verification key.</summary>
    internal const string KeyFingerprint = "b97c3a5000ff6140acc82f1c2269cc34ea7e3fc31ad9375204fb3c3eec149eba";

    /// <summary>Probe payload paired with the canary signatures. A healthy Ed25519 verify against the managed key
    /// NEVER accepts a canary; accepting it is a verify defect or tampered key material (LIC-36).</summary>
    internal const string CanaryPayload = "{\"probe\":1}";

    /// <summary>Known-bad canaries — a genuine managed key never verifies any of these.</summary>
    internal static readonly string[] Canaries = new[] {
        "nC/4YLTixmVnRth3ATXQ+t+9ceOUIKLALNA9Y5oYmY5eSX0ChbEsleJEKxUpZWsDmDDrmf/UVYcBSIAMjUNaqg==",
        "XOZuiHkMKNGrMRyTxcUI4lvHd9SkC7aaKSZQBTXvAj1g9JP5BMGoF0hRLb4HKevGap3anmK0LAmg/PO/rU6JiA==",
        "CXP94syMas1uvI0b0Q/DcPQCQ67GPHtcbc7LDq2BFvgiB2tovyOnSJF5cG8kG9Ud04Y8jH8TIPdKx/PMfVnuaA==",
        "4T9ND47KNCptEFT/JwTnU7OS1GKYCEN4QpTFsKT/1H+aqoYpN8cOcz5MRZewVq8f4rsocOqycYQubO9s3w2Lgw==",
        "7UkVZ6S6+nhqLbuef1QwU4Am1YKlqpTXNd2xPvlHzzkWH4147dw8cT5iEIL4AYsj1myatFbVUzyC1+sTZj9slw==",
        "4D+3TARHd792QcHy3ubC7cHWYOngl59Gf1Ol3kfMwBfpVxPG70OIOw+sJQpfviPwpe0Ae4hVLtm8HmVpXrfUyw==",
        "+djMl070gI/11uHVw/CRfctwbTiBdJa8dcFwhcAfvVIGhXhc3YjG+1YhMIM6K6Elyn4ukOlaLmnSt3i+Etgm1w=="
    };
}
