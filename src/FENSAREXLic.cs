/*
 * Wraps a native license record, reached through the pLic pointer that the constructor creates and
 * Dispose releases, and exposes its fields as checked properties. Key strings and scope strings
 * are copied into unmanaged buffers, passed to native overloads, and freed right after the call.
 * Combine merges a second license into this one after a series of compatibility checks, and it
 * uses CombineCounts to merge the two limit counts. Instances must be disposed, and members that
 * dereference pLic must not be used after that.
 */
using System;
using System.Runtime.InteropServices;

namespace FENSAREX.License;

/// <summary>A simple way to do product licensing
/// - Your client is given a key string
/// - You load the key with loadkeystring
/// - Check to see that it's valid
/// </summary>
public partial class FENSAREXLic : IDisposable
{
    /// <summary>Special value of Limit1 and Limit2 used for combining keys to mean "no change"</summary>
    public static short NoChange = 0;

    /// <summary>Special value of Limit1 and Limit2 that means there is no limit</summary>
    public static short Unlimited = -1;

    /// <summary>Special value of Limit1 and Limit2 that means the count is not used or not applicable</summary>
    public static short NotApplicable = -2;

    /// <summary>Maximum value of Limit1</summary>
    public static int Limit1Max = 8388607;

    /// <summary>
    /// Key id given to a license after a successful Combine.
    /// </summary>
    public static ushort CombinedKeyId = 0;

    public static byte CurrentKeyVersion = 5;

    public static int CurrentKeyLength = 31;

    public static int V2KeyLength = 31;

    public static DateTime MaxExpirationDate = new(2017, 11, 05);
    /// <summary>
    /// DestroyLicense sets this to null, so every member that dereferences it needs an instance
    /// that has not been disposed.
    /// </summary>
    private unsafe CLicense* pLic;


    public unsafe FENSAREXLic()
    {
        // The native record created here is owned by this instance until Dispose.
        pLic = construct();
    }

    /// <summary>
    /// Runs destruct and then delete on the native record and then clears pLic, so because of the
    /// null check a second call does nothing.
    /// </summary>
    private unsafe void DestroyLicense()
    {
        CLicense* ptr = pLic;
        if (ptr != null)
        {
            destruct(ptr);
            delete(ptr);
            pLic = null;
        }
    }

    /// <summary>Loads a key string into the FENSAREXLic and does some of the error checking.</summary>
    public unsafe LicErr LoadKeyString(string Key)
    {
        // Stays OK for native result 5 and for any result that the switch does not list.
        var codeErr = LicErr.OK;
        var value = (sbyte*)Marshal.StringToHGlobalAnsi(Key).ToPointer();
        // The native result is shifted down by one, so native 1 maps to case 0 (NotBase64) and
        // native 6 maps to case 5 (FutureKey).
        switch (LoadKeyString(pLic, value) - 1)
        {
            case 0:
            {
                codeErr = LicErr.NotBase64;
                break;
            }
            case 1:
            {
                codeErr = LicErr.UnsupportedKeyVersion;
                break;
            }
            case 2:
            {
                codeErr = LicErr.InvalidLength;
                break;
            }
            case 3:
            {
                codeErr = LicErr.ChecksumError;
                break;
            }
            case 4: //OK
            {
                break;
            }
            case 5:
            {
                codeErr = LicErr.FutureKey;
                break;
            }
        }

        // The ANSI copy of the key is freed whichever case was taken.
        Marshal.FreeHGlobal((IntPtr)value);
        return codeErr;
    }

    public unsafe void MakeEnterprise()
    {
        // IsEnterprise reports a scope hash of 0 as enterprise.
        pLic->ScopeHash = 0;
    }


    public unsafe void SetScopeHash(string ScopeString)
    {
        var value = (char*)Marshal.StringToHGlobalUni(ScopeString).ToPointer();
        // Uses the same native hash as the static HashOf, so both give the same value for a given
        // scope string.
        pLic->ScopeHash = HashOf(value);
        Marshal.FreeHGlobal((IntPtr)value);
    }

    public unsafe bool CheckScopeHash(string ScopeString)
    {
        var value = (char*)Marshal.StringToHGlobalUni(ScopeString).ToPointer();
        // The comparison itself is done by the native overload for this license.
        var result = CheckScopeHash(pLic, value);
        Marshal.FreeHGlobal((IntPtr)value);
        return result;
    }

    public unsafe void MakePermanent()
    {
        // IsPermanent and Combine treat a SupportDaysCardinal of 0 as permanent.
        pLic->SupportDaysCardinal = 0;
    }

    /// <summary>
    /// Returns the first check that fails, in this order: key type, product, scope, new key
    /// expired, new key older version. Any failure leaves this license unchanged. On OK, KeyId
    /// becomes CombinedKeyId, the support time may be extended or made permanent, and both limits
    /// are merged.
    /// </summary>
    public virtual unsafe CombineErr Combine(FENSAREXLic newLic)
    {
        if (pLic->KeyType != newLic.pLic->KeyType)
        {
            return CombineErr.DifferentKeyTypes;
        }

        if (pLic->ProductId != newLic.pLic->ProductId)
        {
            return CombineErr.DifferentProducts;
        }

        if (pLic->ScopeHash != newLic.pLic->ScopeHash)
        {
            return CombineErr.DifferentScopes;
        }

        if (newLic.pLic->DaysToExpiration() < 0)
        {
            return CombineErr.NewKeyExpired;
        }

        if (newLic.ProductVersion < ProductVersion)
        {
            return CombineErr.NewKeyHasOlderVersion;
        }

        pLic->KeyId = CombinedKeyId;
        // A permanent license stays permanent. Otherwise a permanent new key makes it permanent,
        // or a new key with more days left replaces the support time with its day count.
        if (pLic->SupportDaysCardinal != 0)
        {
            if (newLic.pLic->SupportDaysCardinal == 0)
            {
                pLic->SupportDaysCardinal = 0;
            }
            else if (newLic.pLic->DaysToExpiration() > pLic->DaysToExpiration())
            {
                pLic->SetSupportTime((short)newLic.pLic->DaysToExpiration());
            }
        }

        pLic->Limit1 = CombineCounts(pLic->Limit1, newLic.pLic->Limit1, Limit1Max);
        // Limit2 is capped at short.MaxValue, so the result always fits back into a short.
        pLic->Limit2 = (short)CombineCounts(pLic->Limit2, newLic.pLic->Limit2, short.MaxValue);
        return CombineErr.OK;
    }

    public unsafe byte KeyVersion => pLic->GetKeyVersion();

    public DateTime ExpirationDate
    {
        // Only year, month and day are passed on, so the time of day is dropped.
        set => SetExpirationDate((uint)value.Year, (uint)value.Month, (uint)value.Day);
    }

    public unsafe int DaysToExpiration => pLic->DaysToExpiration();

    public unsafe bool IsPermanent
    {
        get => pLic->SupportDaysCardinal == 0;
    }

    public unsafe bool IsExpired
    {
        get => pLic->DaysToExpiration() < 0;
    }


    public unsafe Version ProductVersion { get => new(pLic->ProductVersionMajor, pLic->ProductVersionMinor); set
    {
        // Each part is stored in a byte and must be at most 15. A two-part Version has Build and
        // Revision of -1, so new Version(3, 2) passes while new Version(3, 2, 1) throws.
        if (value.Major <= 15 && value.Minor <= 15 && value.Build <= 0 && value.Revision <= 0)
        {
            pLic->ProductVersionMajor = (byte)value.Major;
            pLic->ProductVersionMinor = (byte)value.Minor;
            return;
        }
        throw new ApplicationException("Version numbers over 15.15 or with more than two parts are not supported by FENSAREXLic::ProductVersion::set.");
    } }


    public unsafe bool IsEnterprise
    {
        get => pLic->ScopeHash == 0;
    }


    public unsafe ushort KeyID
    {
        get => pLic->KeyId;
        set => pLic->KeyId = value;
    }

    public unsafe bool IsTrial
    {
        // Any nonzero KeyType reads as trial, while the setter writes only 1 or 0.
        get => pLic->KeyType != 0;
        set => pLic->KeyType = value ? (byte)1 : (byte)0;
    }

    public unsafe short ProductID
    {
        get => pLic->ProductId;
        set
        {
            if (value < 1)
            {
                throw new ApplicationException("ProductID must be greater than 0.");
            }

            pLic->ProductId = value;
        }
    }

    public unsafe byte ScopeHash
    {
        get => pLic->ScopeHash;
        set => pLic->ScopeHash = value;
    }

    public unsafe int Limit1
    {
        get => pLic->Limit1;
        set
        {
            // Accepts NotApplicable, Unlimited, NoChange and positive counts up to Limit1Max.
            if (value >= NotApplicable && value <= Limit1Max)
            {
                pLic->Limit1 = value;
                return;
            }
            throw new ApplicationException("Limit1 must be in the range of -2 to 8,388,607.");
        }
    }


    public unsafe short Limit2
    {
        get => pLic->Limit2;
        set
        {
            // Only values below NotApplicable are rejected, because the short type already bounds
            // the top.
            if (value < NotApplicable)
            {
                throw new ApplicationException("Limit2 must be greater than -3");
            }
            pLic->Limit2 = value;
        }
    }

    public static unsafe byte KeyStringVersion(string Key)
    {
        var value = (sbyte*)Marshal.StringToHGlobalAnsi(Key).ToPointer();
        // Static, so the version can be read from a key string without creating an instance.
        byte result = KeyStringVersion(value);
        Marshal.FreeHGlobal((IntPtr)value);
        return result;
    }

    /// <summary>
    /// Lets a caller compute a scope's hash and compare it with ScopeHash without setting it.
    /// </summary>
    public static unsafe byte HashOf(string ScopeString)
    {
        var value = (char*)Marshal.StringToHGlobalUni(ScopeString).ToPointer();
        var result = HashOf(value);
        Marshal.FreeHGlobal((IntPtr)value);
        return result;
    }

    public static int MaxDaysToExpiration => PermanentDaysToExpiration();

    /// <summary>
    /// A new count of NotApplicable or Unlimited replaces the original, and a new count of NoChange
    /// keeps the original. An original of NotApplicable or NoChange takes the new count, and an
    /// original of Unlimited stays Unlimited. Otherwise the two counts are added and capped at max,
    /// so 5 and 3 give 8, and Limit2 values 32000 and 1000 give 32767.
    /// </summary>
    protected virtual int CombineCounts(int originalCnt, int newCnt, int max)
    {
        if (newCnt >= NotApplicable)
        {
            if (newCnt < 0)
            {
                return newCnt;
            }

            if (newCnt == NoChange)
            {
                return originalCnt;
            }
        }

        if (originalCnt == NotApplicable || originalCnt == NoChange)
        {
            return newCnt;
        }

        if (originalCnt == Unlimited)
        {
            return Unlimited;
        }

        var num = originalCnt + newCnt;
        // Catches int overflow as well as sums over max, and both cases give max.
        if (num < originalCnt || num < newCnt || num > max)
        {
            num = max;
        }

        return num;
    }

    protected virtual void Dispose(bool disposing)
    {
        // The native record is released only on the disposing path.
        if (disposing)
        {
            DestroyLicense();
        }
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }
}
