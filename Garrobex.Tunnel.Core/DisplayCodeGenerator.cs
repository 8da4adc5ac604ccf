/*
 * Generates display codes from a cryptographic random number in 0 to 999999 and checks that a
 * string has the digit-digit-digit, hyphen, digit-digit-digit shape.
 */
using System.Security.Cryptography;

namespace Garrobex.Tunnel.Core;

public static class DisplayCodeGenerator
{
    public static string NewCode()
    {
        var number = RandomNumberGenerator.GetInt32(0, 1_000_000);
        // For 42007, the quotient 42 and remainder 7 are zero-padded, giving 042-007.
        return $"{number / 1000:000}-{number % 1000:000}";
    }

    public static bool IsValid(string? value)
    {
        if (value is null || value.Length != 7) return false;
        return char.IsDigit(value[0]) && char.IsDigit(value[1]) && char.IsDigit(value[2])
            && value[3] == '-'
            && char.IsDigit(value[4]) && char.IsDigit(value[5]) && char.IsDigit(value[6]);
    }
}
