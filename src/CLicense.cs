using System;

namespace FENSAREX.License;

/// <summary>
/// A licence's fields as FENSAREXLic keeps them in unmanaged memory. SupportDaysCardinal counts
/// days from FirstDay, so 1970-01-01 is 1; 0 means permanent.
/// </summary>
internal struct CLicense
{
    private static readonly DateTime FirstDay = new(1969, 12, 31);

    public byte KeyVersion;
    public byte KeyType;
    public short ProductId;
    public ushort KeyId;
    public byte ScopeHash;
    public byte ProductVersionMajor;
    public byte ProductVersionMinor;
    public int Limit1;
    public short Limit2;
    public ushort SupportDaysCardinal;

    /// <summary>The count of days that SupportDaysCardinal holds for a date.</summary>
    internal static int DayCount(DateTime date)
    {
        return (date - FirstDay).Days;
    }

    public byte GetKeyVersion()
    {
        return KeyVersion;
    }

    /// <summary>The expiry day less today; a permanent licence gives FENSAREXLic.MaxDaysToExpiration.</summary>
    public int DaysToExpiration()
    {
        if (SupportDaysCardinal == 0)
        {
            return FENSAREXLic.PermanentDaysToExpiration();
        }

        return SupportDaysCardinal - DayCount(DateTime.Today);
    }

    /// <summary>Sets the expiry to today plus days.</summary>
    public void SetSupportTime(short days)
    {
        SupportDaysCardinal = (ushort)(DayCount(DateTime.Today) + days);
    }
}
