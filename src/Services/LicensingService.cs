/*
 * Decides whether the app runs licensed, in trial or expired, and keeps the trial start and the
 * accepted product key in a small JSON file. GetStatus and TryActivate each load that state and
 * check any key with Verify. They write the state back only when they change it. A stored key that
 * still verifies wins over the trial.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace BroadcasterPro.Services;

public sealed class LicenseStatus
{
    public bool IsLicensed { get; init; }
    public bool IsExpired { get; init; }
    public int DaysRemaining { get; init; }
    /// <summary>What LicenseWindow shows for an expired trial.</summary>
    public string? Detail { get; init; }
}

/// <summary>A 14-day trial from the first status asked on this machine, or a product key
/// "CUSTOMER-SIGNATURE": the customer id, a dash, and 128 hex digits of an ECDsa P-256/SHA-256
/// signature (IEEE P1363) over the customer id's UTF-8 bytes, verified with the public key below.</summary>
public static class LicensingService
{
    const int TrialDays = 14;
    const string PublicKey = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEUz4ECWH1rFHJmQ0IOT6mtvfQevjRfyI1OOORYWPFegySPsxlNyQjaR1H6uz5641annk9rHxdDSkskJVcobSFiw==";

    sealed class State
    {
        public DateTime? TrialStartedUtc { get; set; }
        public string? ProductKey { get; set; }
    }

    static string StatePath => Path.Combine(Storage.Dir, "license.json");

    public static LicenseStatus GetStatus()
    {
        var state = LoadState();
        // A stored key that fails verification is ignored here, so the status falls back to the
        // trial.
        if (state.ProductKey is not null && Verify(state.ProductKey) is null) return new LicenseStatus { IsLicensed = true };
        if (state.TrialStartedUtc is null) { state.TrialStartedUtc = DateTime.UtcNow; SaveState(state); }
        // Whole elapsed days are floored: 3.5 days in gives 14 − 3 = 11, and at 14 days the result
        // is 0, so the trial has expired. A start in the future gives more than 14, which is
        // clamped to 14.
        int days = Math.Clamp(TrialDays - (int)Math.Floor((DateTime.UtcNow - state.TrialStartedUtc.Value).TotalDays), 0, TrialDays);
        return days > 0 ? new LicenseStatus { DaysRemaining = days }
            : new LicenseStatus { IsExpired = true, Detail = "The 14-day trial has ended. Enter a product key to continue using Primal Broadcaster." };
    }

    public static bool TryActivate(string key, out string detail)
    {
        // Whitespace is trimmed before the key is verified and stored, so the saved key matches
        // the one that was checked.
        key = key.Trim();
        string? error = Verify(key);
        if (error is not null) { detail = error; return false; }
        var state = LoadState();
        state.ProductKey = key;
        SaveState(state);
        detail = "Product key accepted. Primal Broadcaster is permanently activated.";
        return true;
    }

    /// <summary>Null when the key's signature verifies, else why it is refused.</summary>
    static string? Verify(string key)
    {
        if (string.IsNullOrWhiteSpace(key)) return "Enter a product key.";
        // The split is at the last dash, so a customer id may itself contain dashes.
        int dash = key.LastIndexOf('-');
        string signatureHex = dash < 0 ? "" : key[(dash + 1)..];
        // The check dash < 1 rejects both a missing dash and an empty customer id.
        if (dash < 1 || signatureHex.Length != 128 || !signatureHex.All(Uri.IsHexDigit))
            return "This is not a product key: expected the customer id, a dash and 128 hexadecimal digits.";
        using var ecdsa = ECDsa.Create();
        ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(PublicKey), out _);
        return ecdsa.VerifyData(Encoding.UTF8.GetBytes(key[..dash]), Convert.FromHexString(signatureHex), HashAlgorithmName.SHA256)
            ? null : "This product key is not valid for Primal Broadcaster.";
    }

    static State LoadState()
    {
        // Any read or parse failure is swallowed and yields an empty State.
        try { if (File.Exists(StatePath)) return JsonSerializer.Deserialize<State>(File.ReadAllText(StatePath)) ?? new(); } catch { }
        return new State();
    }

    /// <summary>
    /// This overwrites the whole file, but callers load the state first, so fields they don't
    /// change are kept.
    /// </summary>
    static void SaveState(State state) => File.WriteAllText(StatePath, JsonSerializer.Serialize(state));
}
