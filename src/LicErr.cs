/*
 * Result codes returned by FENSAREXLic.LoadKeyString, with OK as zero.
 */
namespace FENSAREX.License;

public enum LicErr
{
    FutureKey = 5,
    ChecksumError = 4,
    InvalidLength = 3,
    UnsupportedKeyVersion = 2,
    NotBase64 = 1,
    OK = 0,
}
