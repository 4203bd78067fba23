/*
 * Holds process-wide settings as mutable static fields with built-in defaults; ApiClient reads
 * them on each request and CheckCloudAsync hands the server's config object to Apply. Apply checks
 * each key on its own, so a missing or rejected key keeps its current value.
 */
using System;
using System.Text.Json;

namespace DorleLia
{
    public static class CloudConfig
    {
        public static string Server = "https://203.0.113.10:29913";
        public static string PinSha256 = "6E3A4BD3DA5A2F428713B1A6E2E0EFD5837A3D32C0383216D5DE52E08312D107";
        public static string DownloadUrl = "https://downloads.example/";
        public static int PollIntervalMs = 30000;
        public static bool ForceUpdate = false;
        public static string LatestVersion = "7.2.0";

        public static void Apply(JsonElement cfg)
        {
            // A non-object, including the Undefined element ApiClient returns for an empty or
            // invalid body, changes nothing.
            if (cfg.ValueKind != JsonValueKind.Object) return;
            if (cfg.TryGetProperty("server", out var v) && v.ValueKind == JsonValueKind.String
                && v.GetString()!.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                Server = v.GetString()!;
            // Only the length is checked; the value is uppercased, although ValidateCert compares
            // without regard to case.
            if (cfg.TryGetProperty("pin_sha256", out v) && v.ValueKind == JsonValueKind.String
                && v.GetString()!.Length == 64)
                PinSha256 = v.GetString()!.ToUpperInvariant();
            if (cfg.TryGetProperty("download_url", out v) && v.ValueKind == JsonValueKind.String
                && v.GetString()!.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                DownloadUrl = v.GetString()!;
            if (cfg.TryGetProperty("poll_interval", out v) && v.ValueKind == JsonValueKind.Number)
                PollIntervalMs = Math.Clamp(v.GetInt32(), 10000, 300000);
            if (cfg.TryGetProperty("latest_version", out v) && v.ValueKind == JsonValueKind.String)
                LatestVersion = v.GetString()!;
            // A present force_update key sets ForceUpdate to true only when its value is JSON
            // true; every other value sets it to false.
            if (cfg.TryGetProperty("force_update", out v))
                ForceUpdate = v.ValueKind == JsonValueKind.True
                           || (v.ValueKind == JsonValueKind.False && v.GetBoolean());
        }
    }
}
