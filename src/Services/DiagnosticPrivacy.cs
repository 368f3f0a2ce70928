/*
 * Turns values that may hold personal data into forms fit for logs. Reference maps a value to a
 * short, repeatable hash so entries about the same value can be matched without showing it.
 * Sanitize runs a fixed chain of regex replacements over free text, each pass working on the
 * output of the one before.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace CharitySync.Services;

/// <summary>
/// Removes obvious personal data from logs, diagnostics, and user-visible technical text.
/// </summary>
public static partial class DiagnosticPrivacy
{
    [GeneratedRegex(@"\b[A-Z0-9._%+-]+@[A-Z0-9.-]+\.[A-Z]{2,}\b", RegexOptions.IgnoreCase)]
    private static partial Regex EmailPattern();

    [GeneratedRegex(@"(?i)(bearer\s+)[A-Za-z0-9._~+/=-]+")]
    private static partial Regex BearerPattern();

    [GeneratedRegex(@"(?i)(""?(?:password|idToken|refreshToken|accessToken|apiKey|auth)""?\s*[:=]\s*""?)[^""\s,&}]+")]
    private static partial Regex SecretPattern();

    [GeneratedRegex(@"(?i)([?&](?:auth|key|token)=)[^&\s]+")]
    private static partial Regex QuerySecretPattern();

    [GeneratedRegex(@"(?i)C:\\Users\\[^\\\s]+")]
    private static partial Regex WindowsUserPathPattern();

    public static string Reference(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "none";
        }

        // Trimming first makes " a " and "a" give the same reference; the result is the first 12
        // uppercase hex characters of the SHA-256 digest.
        var digest = SHA256.HashData(Encoding.UTF8.GetBytes(value.Trim()));
        return Convert.ToHexString(digest)[..12];
    }

    public static string Sanitize(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var sanitized = EmailPattern().Replace(value, "[email redacted]");
        // The $1 group keeps the "Bearer " prefix, so "Bearer abc.def" becomes "Bearer
        // [redacted]".
        sanitized = BearerPattern().Replace(sanitized, "$1[redacted]");
        // Key name, separator and opening quote are kept and the value stops at a quote, so
        // "password":"abc" becomes "password":"[redacted]".
        sanitized = SecretPattern().Replace(sanitized, "$1[redacted]");
        // Only the parameter value is replaced: "?token=xyz&a=1" becomes "?token=[redacted]&a=1".
        sanitized = QuerySecretPattern().Replace(sanitized, "$1[redacted]");
        sanitized = WindowsUserPathPattern().Replace(sanitized, @"C:\Users\[redacted]");
        return sanitized;
    }
}
