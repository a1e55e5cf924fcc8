/*
 * Result codes returned by FENSAREXLic.Combine, where OK is zero and every other value names the
 * check that failed.
 */
namespace FENSAREX.License;

public enum CombineErr
{
    DifferentScopes = 6,
    DifferentProducts = 5,
    DifferentCustomers = 4,
    DifferentKeyTypes = 3,
    NewKeyHasOlderVersion = 2,
    NewKeyExpired = 1,
    OK = 0,
}
