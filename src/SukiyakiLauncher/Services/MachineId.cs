using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace SukiyakiLauncher.Services;

/// <summary>
/// A stable per-install id, hashed with a salt: the OS's own machine id when it has one
/// (Linux <c>/etc/machine-id</c>, Windows <c>MachineGuid</c>), else a generated uuid persisted
/// in the launcher config. Hashing means the raw id never leaves the box — the result is
/// <code>sha256(&quot;delta-launcher/machine-id/v1:&quot; + raw)</code>, a stable-but-anonymous
/// device handle that reveals nothing about which machine it is.
/// </summary>
public static class MachineId
{
    private const string Salt = "delta-launcher/machine-id/v1";
    private static string? _cached;
    private static readonly object _lock = new();

    /// <summary>The 64-hex-char id. Computed once per process and cached.</summary>
    public static string Stable()
    {
        // This is the fast path without the lock. The lock makes racing first calls compute the
        // hash only once.
        if (_cached is not null) return _cached;
        lock (_lock)
        {
            _cached ??= Hash(RawSource());
            return _cached;
        }
    }

    private static string Hash(string raw) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Salt + ":" + raw))).ToLowerInvariant();

    // Each tier reports its own prefix so two tiers can never collide. Any failure falls
    // through to the next tier; the fallback tier always yields a value.
    private static string RawSource()
    {
        try
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                // The paths are tried in this order. A missing, unreadable or blank file moves on
                // to the next one.
                var a = ReadFirstNonEmpty("/etc/machine-id", "/var/lib/dbus/machine-id");
                if (!string.IsNullOrEmpty(a)) return "linux:" + a;
            }
            else if (OperatingSystem.IsWindows())
            {
                var g = ReadWindowsMachineGuid();
                if (!string.IsNullOrEmpty(g)) return "windows:" + g;
            }
        }
        catch { /* fall through */ }
        // This is also reached on every other OS, macOS included, and whenever the OS source came
        // back empty.
        return "fallback:" + Fallback();
    }

    private static string? ReadFirstNonEmpty(params string[] paths)
    {
        foreach (var p in paths)
        {
            try
            {
                if (!File.Exists(p)) continue;
                var s = File.ReadAllText(p).Trim();
                if (s.Length > 0) return s;
            }
            catch { /* try next */ }
        }
        return null;
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static string? ReadWindowsMachineGuid()
    {
        try
        {
            using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            return key?.GetValue("MachineGuid") as string;
        }
        catch { return null; }
    }

    // Tier 3: a uuid generated once into the launcher config (survives in user settings).
    // Loss → regenerate → a new anonymous handle, nothing breaks.
    private static string Fallback()
    {
        try
        {
            var c = LauncherConfig.Load();
            // Whitespace counts as absent, so a blanked setting is regenerated and saved.
            if (string.IsNullOrWhiteSpace(c.MachineIdFallback))
            {
                // The "N" format gives 32 hex digits without hyphens.
                c.MachineIdFallback = Guid.NewGuid().ToString("N");
                c.Save();
            }
            return c.MachineIdFallback;
        }
        catch
        {
            // Couldn't even persist — hand back something; it simply won't survive a restart
            // (the launcher session still has a coherent-within-run id).
            return Guid.NewGuid().ToString("N");
        }
    }
}
