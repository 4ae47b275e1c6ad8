using System;

namespace TorteFen.Licensing.Models;

/// <summary>
/// Product links, cloud base address and timing settings shared by the licensing checks.
/// </summary>
public static class LicenseConstants
{
    /// <summary>Cloud API base URL. Obfuscated to avoid plaintext URL strings in decompilation.</summary>
    public static string ApiBaseUrl => Unshift("kwwsv=22d") + Unshift("sl1lghdjhq") + Unshift("wkxe1frp");

    /// <summary>Tagline shown on the activation screen and dashboard.</summary>
    public const string AppTagline = "Let AI move fast. Keep your code safe.";

    /// <summary>Reverses the Caesar-3 shift applied to the stored URL fragments.</summary>
    private static string Unshift(string s)
    {
        // Each character is moved down by three code points; the stored fragments must be shifted
        // up by three to match.
        var chars = s.ToCharArray();
        for (int i = 0; i < chars.Length; i++) chars[i] = (char)(chars[i] - 3);
        return new string(chars);
    }

    /// <summary>Marketing website base URL.</summary>
    public const string WebUrl = "https://product-site.example";

    /// <summary>Trial checkout link.</summary>
    public const string WebTrialSignupUrl = "https://buy.polar.sh/YOUR_CHECKOUT_LINK_ID?discount_code=FREETRIAL";

    /// <summary>Account sign-in page.</summary>
    public const string WebSignInUrl = "https://product-site.example/account/sign-in";

    /// <summary>Account portal.</summary>
    public const string WebAccountUrl = "https://product-site.example/account";

    /// <summary>
    /// Each API call gives up after 10 seconds.
    /// </summary>
    public static readonly TimeSpan ApiTimeout = TimeSpan.FromSeconds(10);
    public static readonly TimeSpan RetryBackoff = TimeSpan.FromMilliseconds(750);
    /// <summary>
    /// With one retry, a call is attempted at most twice, with the 750 ms backoff between attempts.
    /// </summary>
    public const int MaxRetries = 1;
    /// <summary>
    /// A cached license keeps working offline for up to 14 days after its last validation.
    /// </summary>
    public static readonly TimeSpan OfflineGracePeriod = TimeSpan.FromDays(14);
    /// <summary>
    /// Allows the clock to read up to 10 minutes earlier than a recorded time before it counts as
    /// rolled back.
    /// </summary>
    public static readonly TimeSpan ClockRollbackTolerance = TimeSpan.FromMinutes(10);

    /// <summary>SHA-256 of the expected TorteFen.dll.</summary>
    public const string ExpectedAssemblyHash = "";
}
