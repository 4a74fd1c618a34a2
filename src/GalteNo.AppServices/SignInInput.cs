using System.Linq;
using System.Text;

namespace GalteNo.AppServices;

/// <summary>
/// Validation and normalisation for the account sign-in form, kept free of <c>HttpClient</c> and
/// UI types so the app filters what it sends before it ever leaves the process.
///
/// The backend is the authority and reports the real rate limit; the resend time here is only the client's own
/// observation (<see cref="SignInInput.ResendSecondsRemaining"/>).
/// </summary>
public static class SignInInput
{
    /// <summary>An OTP code is exactly six digits.</summary>
    public const int CodeLength = 6;

    /// <summary>Normalises a mobile number to <c>09</c> followed by nine digits, or <c>null</c> when it is not one.</summary>
    public static string? NormalizeMobile(string? raw)
    {
        var value = LatinDigitsOnly(raw, keepPlus: true);
        // Country-code forms are reduced to the domestic 0 prefix; the length check below decides
        // validity.
        if (value.StartsWith("+98", StringComparison.Ordinal))
        {
            value = "0" + value[3..];
        }
        else if (value.StartsWith("0098", StringComparison.Ordinal))
        {
            value = "0" + value[4..];
        }
        else if (value.StartsWith("98", StringComparison.Ordinal) && value.Length == 12)
        {
            value = "0" + value[2..];
        }
        else if (value.Length == 10 && value[0] == '9')
        {
            // A number missing its leading 0 is accepted.
            value = "0" + value;
        }

        // A '+' left in the middle or any other kept character fails the digit check here.
        if (value.Length != 11 || !value.StartsWith("09", StringComparison.Ordinal)
            || !value.All(char.IsAsciiDigit))
        {
            return null;
        }

        return value;
    }

    /// <summary>Normalises an OTP code to its six digits or <c>null</c> when it is not one.</summary>
    public static string? NormalizeCode(string? raw)
    {
        var value = LatinDigitsOnly(raw, keepPlus: false);
        if (value.Length != CodeLength || !value.All(char.IsAsciiDigit))
        {
            return null;
        }

        return value;
    }

    /// <summary>The whole seconds left before a new code may be requested, from the client's own observation.</summary>
    public static int ResendSecondsRemaining(DateTime? lastRequestUtc, DateTime nowUtc, int cooldownSeconds)
    {
        if (lastRequestUtc is null)
        {
            return 0;
        }

        var elapsed = (nowUtc - lastRequestUtc.Value).TotalSeconds;
        // Elapsed is rounded up, so 0.2 seconds after a request already counts as one; with 60
        // seconds cooldown that leaves 59. A clock moved backwards can give more than the
        // cooldown.
        var remaining = cooldownSeconds - (int)Math.Ceiling(elapsed);
        return Math.Max(0, remaining);
    }

    /// <summary>
    /// Converts Persian and Arabic-Indic digits to Latin ones and drops white space and separators; any other character
    /// is kept, so callers reject it. <c>keepPlus</c> keeps a single leading <c>+</c>. Returns the normalised string;
    /// callers decide whether it is a valid one.
    /// </summary>
    private static string LatinDigitsOnly(string? raw, bool keepPlus)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return string.Empty;
        }

        var builder = new StringBuilder(raw.Length);
        foreach (var ch in raw)
        {
            // Persian (۰-۹) digits start at U+06F0 and Arabic-Indic (٠-٩) digits at U+0660.
            if (ch is >= '\u06F0' and <= '\u06F9')
            {
                builder.Append((char)('0' + (ch - '\u06F0')));
                continue;
            }

            if (ch is >= '\u0660' and <= '\u0669')
            {
                builder.Append((char)('0' + (ch - '\u0660')));
                continue;
            }

            if (ch is >= '0' and <= '9')
            {
                builder.Append(ch);
                continue;
            }

            // A '+' is kept only as the very first kept character; later ones are appended as
            // ordinary characters and cause rejection.
            if (ch == '+' && keepPlus && builder.Length == 0)
            {
                builder.Append('+');
                continue;
            }

            // Also drops Arabic comma, Arabic thousands separator and the zero-width non-joiner
            // and direction marks often pasted with numbers.
            if (char.IsWhiteSpace(ch) || ch is '(' or ')' or '-' or '،' or '٬' or '\u200C' or '\u200F' or '\u200E')
            {
                continue;
            }

            builder.Append(ch);
        }

        return builder.ToString();
    }
}
