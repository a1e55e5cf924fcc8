/*
 * Checks how one licence absorbs another through Combine: how the two limits merge, that sums
 * clamp, that the merged licence takes a combined key ID and the longer expiry, and that each
 * refusal reports its reason and changes nothing. Make gives every licence the same product, key
 * ID and version.
 */
using System;
using FENSAREX.License;
using Xunit;

namespace FENSAREX.License.Tests;

public class CombineTests
{
    private static FENSAREXLic Make(int limit1, short limit2)
    {
        return new FENSAREXLic { ProductID = 3, KeyID = 7, ProductVersion = new Version(1, 1), Limit1 = limit1, Limit2 = limit2 };
    }

    /// <summary>
    /// The rows expect -1 on either side to win, an added -2 to replace the old count, an old -2 or
    /// 0 to give way to the added one, an added 0 to keep the old one, and other counts to add, so
    /// 5 and 7 give 12.
    /// </summary>
    [Theory]
    [InlineData(5, -1, -1)]
    [InlineData(5, -2, -2)]
    [InlineData(5, 0, 5)]
    [InlineData(0, 7, 7)]
    [InlineData(-2, 7, 7)]
    [InlineData(-1, 7, -1)]
    [InlineData(5, 7, 12)]
    public void CountsFollowTheirRules(short old, short added, int expected)
    {
        using var lic = Make(old, old);
        using var newLic = Make(added, added);
        Assert.Equal(CombineErr.OK, lic.Combine(newLic));
        Assert.Equal(expected, lic.Limit1);
        Assert.Equal(expected, lic.Limit2);
    }

    [Fact]
    public void SumsClampAtTheirMaximum()
    {
        // 8388600 plus 10 is past the largest Limit1 the setter takes, and 20000 plus 20000 is
        // past short.MaxValue.
        using var lic = Make(8388600, 20000);
        using var newLic = Make(10, 20000);
        Assert.Equal(CombineErr.OK, lic.Combine(newLic));
        Assert.Equal(FENSAREXLic.Limit1Max, lic.Limit1);
        Assert.Equal(short.MaxValue, lic.Limit2);
    }

    [Fact]
    public void MergeResetsKeyIdAndKeepsTheLongerExpiry()
    {
        using var lic = Make(1, 1);
        using var later = Make(1, 1);
        using var earlier = Make(1, 1);
        // Gets no expiry date, so it stays permanent as a new licence does.
        using var permanent = Make(1, 1);
        lic.ExpirationDate = DateTime.Today.AddDays(10);
        later.ExpirationDate = DateTime.Today.AddDays(20);
        earlier.ExpirationDate = DateTime.Today.AddDays(5);

        lic.Combine(later);
        Assert.Equal(FENSAREXLic.CombinedKeyId, lic.KeyID);
        Assert.Equal(20, lic.DaysToExpiration);
        lic.Combine(earlier);
        Assert.Equal(20, lic.DaysToExpiration);
        lic.Combine(permanent);
        Assert.True(lic.IsPermanent);
        lic.Combine(earlier);
        Assert.True(lic.IsPermanent);
    }

    [Fact]
    public void RefusalsLeaveTheLicenceUnchanged()
    {
        // Each spoiler changes one field of the new licence. The new licence's scope hash is set
        // while lic's stays at 0, and that is still refused.
        var spoilers = new (Action<FENSAREXLic> Spoil, CombineErr Err)[]
        {
            (l => l.IsTrial = true, CombineErr.DifferentKeyTypes),
            (l => l.ProductID = 4, CombineErr.DifferentProducts),
            (l => l.SetScopeHash("another scope"), CombineErr.DifferentScopes),
            (l => l.ExpirationDate = DateTime.Today.AddDays(-1), CombineErr.NewKeyExpired),
            (l => l.ProductVersion = new Version(1, 0), CombineErr.NewKeyHasOlderVersion),
        };
        foreach (var (spoil, err) in spoilers)
        {
            using var lic = Make(5, 5);
            using var newLic = Make(5, 5);
            lic.ExpirationDate = DateTime.Today.AddDays(10);
            spoil(newLic);
            Assert.Equal(err, lic.Combine(newLic));
            Assert.Equal((7, 5, 5, 10), (lic.KeyID, lic.Limit1, lic.Limit2, lic.DaysToExpiration));
        }
    }
}
