using System;
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace FENSAREX.License;

/// <summary>
/// The unmanaged half of FENSAREXLic: the licence block's lifetime, expiry, scope hashes and
/// key strings.
/// </summary>
public partial class FENSAREXLic
{
    private static unsafe CLicense* construct()
    {
        var lic = (CLicense*)Marshal.AllocHGlobal(sizeof(CLicense));
        destruct(lic);
        return lic;
    }

    private static unsafe void destruct(CLicense* lic)
    {
        *lic = default;
    }

    private static unsafe void delete(CLicense* lic)
    {
        Marshal.FreeHGlobal((IntPtr)lic);
    }

    internal static int PermanentDaysToExpiration()
    {
        return int.MaxValue;
    }

    /// <summary>Stores the date as a count of days; dates from 1970-01-01 to 2149-06-05 fit.</summary>
    private unsafe void SetExpirationDate(uint year, uint month, uint day)
    {
        pLic->SupportDaysCardinal = (ushort)CLicense.DayCount(new DateTime((int)year, (int)month, (int)day));
    }

    /// <summary>Hashes a scope to 1 to 255; 0 is left for enterprise licences.</summary>
    private static unsafe byte HashOf(char* scope)
    {
        var hash = 0u;
        foreach (var c in new string(scope))
        {
            hash = hash * 31 + c;
        }
        return (byte)(hash % 255 + 1);
    }

    private static unsafe bool CheckScopeHash(CLicense* lic, char* scope)
    {
        return lic->ScopeHash == 0 || lic->ScopeHash == HashOf(scope);
    }

    /// <summary>The first byte that a key string's first two characters carry, or 0.</summary>
    private static unsafe byte KeyStringVersion(sbyte* key)
    {
        var text = new string(key);
        var first = new byte[1];
        if (text.Length < 2 || !Convert.TryFromBase64String(text[..2] + "==", first, out _))
        {
            return 0;
        }
        return first[0];
    }

    /// <summary>
    /// A key is CurrentKeyLength base64 characters without padding: 15 bytes of fields and the
    /// first 8 bytes of their SHA-256. Returns 1 not base64, 6 a later version, 2 an earlier one,
    /// 3 a wrong length, 4 a wrong checksum, 5 loaded. Only a loaded key writes the licence.
    /// </summary>
    private static unsafe int LoadKeyString(CLicense* lic, sbyte* key)
    {
        var text = new string(key);
        foreach (var c in text)
        {
            if (!char.IsAsciiLetterOrDigit(c) && c != '+' && c != '/')
            {
                return 1;
            }
        }

        var version = KeyStringVersion(key);
        if (version > CurrentKeyVersion)
        {
            return 6;
        }

        if (version < CurrentKeyVersion)
        {
            return 2;
        }

        if (text.Length != CurrentKeyLength)
        {
            return 3;
        }

        var bytes = Convert.FromBase64String(text + "=");
        if (!SHA256.HashData(bytes.AsSpan(0, 15)).AsSpan(0, 8).SequenceEqual(bytes.AsSpan(15, 8)))
        {
            return 4;
        }

        lic->KeyVersion = bytes[0];
        lic->KeyType = bytes[1];
        lic->ProductId = BinaryPrimitives.ReadInt16LittleEndian(bytes.AsSpan(2));
        lic->KeyId = BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(4));
        lic->ScopeHash = bytes[6];
        lic->ProductVersionMajor = (byte)(bytes[7] >> 4);
        lic->ProductVersionMinor = (byte)(bytes[7] & 15);
        lic->Limit1 = bytes[8] | bytes[9] << 8 | (sbyte)bytes[10] << 16;
        lic->Limit2 = BinaryPrimitives.ReadInt16LittleEndian(bytes.AsSpan(11));
        lic->SupportDaysCardinal = BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(13));
        return 5;
    }
}
