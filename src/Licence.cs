/*
 * Defines a licence-specific exception and a positional record bundling key fields with nullable
 * expiry.
 */
using System;
using System.Security.Cryptography;

namespace VelocityPDF;

public sealed class LicenceError : Exception
{
    public LicenceError(string m) : base(m) { }
}

public sealed record ShopKeyInfo(int Product, string Plan, int Pcs, DateOnly? Expires, string Serial);
