using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Management;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace TorteFen.Licensing;

/// <summary>
/// Phase 28 §2 — computes the machine fingerprint with a 3-level
/// hardware fallback. WMI function-level failures are swallowed (LIC-02/03);
/// absence of MachineGuid itself is fatal (no hardware identity → can't
/// license the machine).
/// </summary>
public sealed class HwidProvider : IHwidProvider
{
    // Known placeholder strings that some OEM / VM stacks emit instead of
    // an actual serial. Treat as missing.
    private static readonly HashSet<string> InvalidPlaceholders = new(StringComparer.OrdinalIgnoreCase)
    {
        "Default string",
        "To be filled by O.E.M.",
        "To be filled by OEM",
        "None",
        "Not Available",
        "Not Specified",
        "System Serial Number",
        "0",
        "00000000-0000-0000-0000-000000000000",
        "FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF",
    };

    /// <summary>
    /// Lazy keeps the fingerprint fixed for this instance: WMI and registry are read once, and a
    /// throw from Compute is cached and rethrown on every later access.
    /// </summary>
    private readonly Lazy<HwidResult> _result;

    public HwidProvider()
    {
        _result = new Lazy<HwidResult>(Compute);
    }

    public string ComputeHwid() => _result.Value.Hwid;

    /// <summary>
    /// Diagnostic surface — the fallback level the computation ended at.
    /// Set after the first ComputeHwid() call.
    /// </summary>
    public HwidFallbackLevel LastFallbackLevel => _result.IsValueCreated
        ? _result.Value.Level
        : HwidFallbackLevel.Unknown;

    private static HwidResult Compute()
    {
        var sw = Stopwatch.StartNew();

        string? machineGuid = TryReadMachineGuid();
        // MachineGuid is the one component present at every level, so without it there is nothing
        // to fall back to.
        if (string.IsNullOrWhiteSpace(machineGuid))
        {
            throw new InvalidOperationException(
                "HWID computation failed — HKLM\\SOFTWARE\\Microsoft\\Cryptography\\" +
                "MachineGuid is missing or unreadable. The Windows installation may be corrupted.");
        }

        var baseBoardSerial = TryWmiScalar("SELECT SerialNumber FROM Win32_BaseBoard", "SerialNumber");
        var cpuId = TryWmiScalar("SELECT ProcessorId FROM Win32_Processor", "ProcessorId");

        HwidFallbackLevel level;
        string raw;

        // Both values must pass IsUsable; one placeholder or short value drops the whole pair and
        // sends the lookup to the UUID path.
        if (IsUsable(baseBoardSerial) && IsUsable(cpuId))
        {
            level = HwidFallbackLevel.FullPrimary;
            raw = Compose(machineGuid!, baseBoardSerial!, cpuId!);
        }
        else
        {
            // The UUID is queried only when the primary pair fails, so a healthy machine makes two
            // WMI calls, not three.
            var uuid = TryWmiScalar(
                "SELECT UUID FROM Win32_ComputerSystemProduct", "UUID");
            if (IsUsable(uuid) && IsUsable(cpuId))
            {
                level = HwidFallbackLevel.MotherboardSubstituted;
                raw = Compose(machineGuid!, uuid!, cpuId!);
            }
            else
            {
                // This digest differs from the full one on the same machine, so a change in WMI
                // availability changes the HWID.
                level = HwidFallbackLevel.MachineGuidOnly;
                raw = Compose(machineGuid!);
            }
        }

        // Only the hex SHA-256 leaves this class; the raw serials and GUIDs are never returned.
        string digest = Sha256Hex(raw);

        sw.Stop();
        Debug.WriteLine($"LIC-01 level={level} {sw.ElapsedMilliseconds}ms");

        return new HwidResult(digest, level);
    }

    /// <summary>
    /// Read the immutable Windows install fingerprint from the registry.
    /// Returns null on any failure path (LIC-02).
    /// </summary>
    private static string? TryReadMachineGuid()
    {
        try
        {
            // The 64-bit view is forced so a 32-bit process reads the same key and does not land
            // in the redirected WOW6432Node copy.
            using var baseKey = RegistryKey.OpenBaseKey(
                RegistryHive.LocalMachine, RegistryView.Registry64);
            using var cryptoKey = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            return cryptoKey?.GetValue("MachineGuid") as string;
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"LIC-02 {ex.GetType().Name}");
            return null;
        }
    }

    /// <summary>
    /// Fetch a scalar property from the first matched WMI object.
    /// Swallows every WMI failure class (LIC-03) and returns null so the
    /// caller can step down the fallback chain.
    /// </summary>
    private static string? TryWmiScalar(string query, string property)
    {
        try
        {
            using var searcher = new ManagementObjectSearcher(query);
            using var collection = searcher.Get();
            foreach (ManagementBaseObject obj in collection)
            {
                // Each enumerated object is disposed even when the loop returns early or skips it.
                using (obj)
                {
                    object? raw = obj[property];
                    if (raw is null) continue;
                    var s = raw.ToString() ?? string.Empty;
                    // Returns the first non-blank value. Later instances, such as a second CPU
                    // socket, are ignored.
                    if (!string.IsNullOrWhiteSpace(s))
                        return s.Trim();
                }
            }
            return null;
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"LIC-03 {ex.GetType().Name}");
            return null;
        }
    }

    private static bool IsUsable(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return false;
        var trimmed = value.Trim();
        // Values shorter than 4 characters are rejected, which also covers "0" and other one- or
        // two-character filler.
        if (trimmed.Length < 4) return false;
        if (InvalidPlaceholders.Contains(trimmed)) return false;
        return true;
    }

    /// <summary>
    /// Lower-case + join the components with "|" per API_CONTRACT.md §5.
    /// Stable ordering: MachineGuid, [Win32_BaseBoard.SerialNumber],
    /// [Win32_Processor.ProcessorId].
    /// </summary>
    private static string Compose(params string[] components)
    {
        var sb = new StringBuilder();
        for (int i = 0; i < components.Length; i++)
        {
            if (i > 0) sb.Append('|');
            // Each part is trimmed and lower-cased, so case or whitespace differences between WMI
            // runs do not change the hash, e.g. "ABC " and "abc" give the same part.
            sb.Append(components[i].Trim().ToLowerInvariant());
        }
        return sb.ToString();
    }

    private static string Sha256Hex(string input)
    {
        byte[] bytes = SHA256.HashData(Encoding.UTF8.GetBytes(input));
        // Always yields 64 lowercase hex characters (32 bytes).
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }

    private readonly record struct HwidResult(string Hwid, HwidFallbackLevel Level);
}
