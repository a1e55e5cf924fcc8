/*
 * Tests a lone licence: its zero start and setter range checks, scope hashes, expiry in days from
 * today, and how LoadKeyString refuses bad keys without touching the licence.
 */
using System;
using FENSAREX.License;
using Xunit;

namespace FENSAREX.License.Tests;

public class LicenceTests
{
    [Fact]
    public void NewLicenceIsZeroAndSettersRefuseOutOfRange()
    {
        // Not under using, because the test disposes it twice by hand to show that a second
        // Dispose does not throw.
        var lic = new FENSAREXLic();
        Assert.Equal(0, lic.KeyVersion);
        Assert.False(lic.IsTrial);
        Assert.Equal(0, lic.ProductID);
        // Zero fields mean scope hash 0, which counts as enterprise, and expiry 0, which counts as
        // permanent.
        Assert.True(lic.IsEnterprise);
        Assert.True(lic.IsPermanent);
        Assert.Equal(0, lic.Limit1 + lic.Limit2);

        lic.Limit1 = FENSAREXLic.Limit1Max;
        lic.Limit1 = -2;
        // 15.15 is the highest version accepted, as a key carries major and minor in four bits
        // each.
        lic.ProductVersion = new Version(15, 15);
        Assert.Throws<ApplicationException>(() => lic.ProductID = 0);
        Assert.Throws<ApplicationException>(() => lic.Limit1 = 8388608);
        Assert.Throws<ApplicationException>(() => lic.Limit1 = -3);
        Assert.Throws<ApplicationException>(() => lic.Limit2 = -3);
        Assert.Throws<ApplicationException>(() => lic.ProductVersion = new Version(16, 0));
        Assert.Throws<ApplicationException>(() => lic.ProductVersion = new Version(1, 2, 1));
        // Refused sets keep the last accepted values.
        Assert.Equal(-2, lic.Limit1);
        Assert.Equal(new Version(15, 15), lic.ProductVersion);

        lic.Dispose();
        lic.Dispose();
    }

    [Fact]
    public void ScopeHashMatchesItsScopeAndEnterpriseMatchesAny()
    {
        using var lic = new FENSAREXLic();
        lic.SetScopeHash("a scope");
        Assert.False(lic.IsEnterprise);
        Assert.Equal(FENSAREXLic.HashOf("a scope"), lic.ScopeHash);
        Assert.True(lic.CheckScopeHash("a scope"));
        // The test relies on these two scopes hashing to different values out of 1 to 255.
        Assert.False(lic.CheckScopeHash("another scope"));

        lic.MakeEnterprise();
        Assert.True(lic.IsEnterprise);
        Assert.True(lic.CheckScopeHash("another scope"));
    }

    [Fact]
    public void ExpiryCountsDaysFromToday()
    {
        using var lic = new FENSAREXLic();
        lic.ExpirationDate = DateTime.Today.AddDays(10);
        Assert.Equal(10, lic.DaysToExpiration);
        Assert.False(lic.IsPermanent);
        Assert.False(lic.IsExpired);

        lic.ExpirationDate = DateTime.Today.AddDays(-1);
        Assert.True(lic.IsExpired);

        lic.MakePermanent();
        Assert.True(lic.IsPermanent);
        Assert.False(lic.IsExpired);
        Assert.Equal(FENSAREXLic.MaxDaysToExpiration, lic.DaysToExpiration);
    }

    [Fact]
    public void LoadKeyStringRefusesBadKeysAndLeavesTheLicence()
    {
        // Decodes with version byte 5 and zero checksum bytes, which the test expects not to match
        // the fields' hash.
        var zeros = new byte[23];
        zeros[0] = 5;
        // Each row gives a key, the error LoadKeyString should report and the version
        // KeyStringVersion reads from its first two characters. The empty key has no such
        // characters, so it gives 0 and counts as an earlier version.
        var cases = new (string Key, LicErr Err, byte Version)[]
        {
            ("not a key!", LicErr.NotBase64, 158),
            ("*Q" + new string('A', 29), LicErr.NotBase64, 0),
            ("Bg" + new string('A', 29), LicErr.FutureKey, 6),
            ("BA" + new string('A', 29), LicErr.UnsupportedKeyVersion, 4),
            ("", LicErr.UnsupportedKeyVersion, 0),
            ("BQ" + new string('A', 33), LicErr.InvalidLength, 5),
            (Convert.ToBase64String(zeros).TrimEnd('='), LicErr.ChecksumError, 5),
        };
        // The licence is filled first so each refusal can be shown to leave it as it was.
        using var lic = new FENSAREXLic();
        lic.ProductID = 3;
        lic.KeyID = 7;
        lic.Limit1 = 9;
        lic.SetScopeHash("a scope");
        lic.ExpirationDate = DateTime.Today.AddDays(10);
        foreach (var (key, err, version) in cases)
        {
            Assert.Equal(version, FENSAREXLic.KeyStringVersion(key));
            Assert.Equal(err, lic.LoadKeyString(key));
            Assert.Equal(0, lic.KeyVersion);
            Assert.Equal((3, 7, 9, 10), (lic.ProductID, lic.KeyID, lic.Limit1, lic.DaysToExpiration));
            Assert.True(lic.CheckScopeHash("a scope"));
        }
    }
}
