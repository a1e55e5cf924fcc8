/*
 * Prints the version read from a key string and loads the key; only when loading succeeds does it
 * print the licence's fields, and, given a second argument, whether that scope matches the scope
 * hash.
 */
using System;
using FENSAREX.License;

if (args.Length == 0)
{
    Console.WriteLine("usage: dotnet run --project example -- KEY [SCOPE]");
    return;
}

using var lic = new FENSAREXLic();
// The version comes from the key text alone, so it prints even for keys that then fail to load.
Console.WriteLine($"Key version: {FENSAREXLic.KeyStringVersion(args[0])}");
var err = lic.LoadKeyString(args[0]);
Console.WriteLine($"LoadKeyString: {err}");
if (err == LicErr.OK)
{
    Console.WriteLine($"Trial: {lic.IsTrial}");
    Console.WriteLine($"Product {lic.ProductID}, version {lic.ProductVersion}");
    Console.WriteLine(lic.IsPermanent ? "Permanent" : $"Days to expiration: {lic.DaysToExpiration}");
    Console.WriteLine($"Limit1: {lic.Limit1}, Limit2: {lic.Limit2}");
    if (args.Length > 1)
    {
        Console.WriteLine($"Scope {args[1]}: {(lic.CheckScopeHash(args[1]) ? "matches" : "does not match")}");
    }
}
