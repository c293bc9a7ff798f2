/*
 * Tests for trial and activation state kept in license.json. The first GetStatus starts a 14-day
 * trial and writes the file. Trial days are counted down from the stored start time. Activation
 * refuses blank, malformed and wrongly signed keys without saving any of them. The constructor
 * deletes the file, so each test begins with no trial.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BroadcasterPro.Services;

namespace BroadcasterPro.Tests;

[Collection("Storage")]
public class LicensingTests
{
    static readonly string StateFile = Path.Combine(Storage.Dir, "license.json");

    public LicensingTests() => File.Delete(StateFile);

    // Well-formed, but signed with a throwaway key instead of the product's.
    static string ForeignKey(string customer)
    {
        // The key is the customer name, a dash and the hex ECDSA P-256 SHA-256 signature of that
        // name, made with a fresh key.
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        return customer + "-" + Convert.ToHexString(other.SignData(Encoding.UTF8.GetBytes(customer), HashAlgorithmName.SHA256));
    }

    [Fact]
    public void FirstStatus_IsFourteenDayTrial()
    {
        var status = LicensingService.GetStatus();
        Assert.Equal((false, false, 14), (status.IsLicensed, status.IsExpired, status.DaysRemaining));
        Assert.True(File.Exists(StateFile));
        Assert.Equal(14, LicensingService.GetStatus().DaysRemaining);
    }

    [Theory]
    [InlineData(13.5, 1, false)]
    [InlineData(15, 0, true)]
    public void Trial_CountsDownWholeDays_AndExpires(double daysBack, int remaining, bool expired)
    {
        // A state file starting the trial in the past: 13.5 days back leaves 0.5 days, reported as
        // 1 whole day, and 15 days back gives 0 and expired.
        File.WriteAllText(StateFile, JsonSerializer.Serialize(new { TrialStartedUtc = DateTime.UtcNow.AddDays(-daysBack) }));
        var status = LicensingService.GetStatus();
        Assert.Equal((false, expired, remaining), (status.IsLicensed, status.IsExpired, status.DaysRemaining));
        if (expired) Assert.Contains("trial has ended", status.Detail);
    }

    [Fact]
    public void TryActivate_RefusesBadKeys_AndSavesNothing()
    {
        string forged = ForeignKey("WKRP-Cincinnati");
        // In order: blank, no signature part, a signature whose last character is not hex, and a
        // well-formed key signed with the wrong key.
        foreach (var (key, why) in new[] { ("  ", "Enter a product key"), ("WKRP-1234", "not a product key"),
                     (forged[..^1] + "Z", "not a product key"), (forged, "not valid") })
        {
            Assert.False(LicensingService.TryActivate(key, out string detail));
            Assert.Contains(why, detail);
        }
        Assert.False(LicensingService.GetStatus().IsLicensed);
        Assert.DoesNotContain("WKRP", File.ReadAllText(StateFile));
    }

    [Fact]
    public void KeyWrittenIntoStateFile_IsNotAccepted()
    {
        // A key placed in the state file without activation is ignored, and the trial that just
        // started still shows 14 days.
        File.WriteAllText(StateFile, JsonSerializer.Serialize(new { TrialStartedUtc = DateTime.UtcNow, ProductKey = ForeignKey("WKRP-Cincinnati") }));
        var status = LicensingService.GetStatus();
        Assert.Equal((false, 14), (status.IsLicensed, status.DaysRemaining));
    }
}
