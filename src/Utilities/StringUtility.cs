/*
 * String helpers: a null-or-empty test and UTF-8 Base64 encoding, as used for Basic auth.
 */
using System.Text;

namespace MileTia.Common.Utilities;

public static class StringUtility
{
    public static bool HasValue(string? value)
    {
        return !string.IsNullOrEmpty(value);
    }

    public static string ConvertToBase64(string value)
    {
        return Convert.ToBase64String(Encoding.UTF8.GetBytes(value));
    }
}
