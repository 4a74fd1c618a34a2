using System.ComponentModel;
using System.Diagnostics;

namespace GalteNo.Installation;

/// <summary>
/// Starts a <see cref="ProcessStartInfo"/> through the OS, falling back to
/// the UAC <c>runas</c> verb only when the target actually demands
/// elevation (Win32 error <c>740</c>). Kept behind one small helper so the
/// rule is applied the same way at every call site.
/// </summary>
internal static class ElevatedProcess
{
    private const int ElevationRequired = 740;
    private const int CancelledByUser = 1223;

    /// <summary>
    /// Starts <paramref name="startInfo"/>; on Win32 error 740 (the target
    /// requires elevation) retries once as an elevated process via
    /// <c>UseShellExecute</c> + the <c>runas</c> verb. Any other failure
    /// propagates as the original <see cref="Win32Exception"/>; a user
    /// cancelling the UAC prompt (1223) is reported as an
    /// <see cref="InvalidOperationException"/> instead so callers get a
    /// controlled, expected failure rather than an unhandled crash.
    /// </summary>
    public static Process Start(ProcessStartInfo startInfo)
    {
        try
        {
            return Process.Start(startInfo)!;
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == ElevationRequired)
        {
            return StartElevated(startInfo);
        }
    }

    private static Process StartElevated(ProcessStartInfo original)
    {
        // The runas verb needs UseShellExecute. Only the file name, arguments and working
        // directory carry over, so settings such as environment variables or stream redirection
        // are not applied.
        var elevated = new ProcessStartInfo
        {
            FileName = original.FileName,
            UseShellExecute = true,
            Verb = "runas",
        };
        // When ArgumentList is used it is flattened into one string. Otherwise the Arguments
        // string passes through unchanged.
        elevated.Arguments = original.ArgumentList.Count > 0
            ? Join(original.ArgumentList)
            : original.Arguments;
        // An empty working directory falls back to the executable's own folder. A bare file name
        // gives an empty string, which is the default.
        elevated.WorkingDirectory = string.IsNullOrEmpty(original.WorkingDirectory)
            ? Path.GetDirectoryName(original.FileName) ?? string.Empty
            : original.WorkingDirectory;

        try
        {
            return Process.Start(elevated)!;
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == CancelledByUser)
        {
            // Only a refused prompt is converted. Any other Win32 error from the elevated start
            // propagates unchanged.
            throw new InvalidOperationException("این برنامه دسترسی مدیر (UAC) می\u200Cخواهد و اجازه\u200Cی آن داده نشد.", ex);
        }
    }

    // Re-quotes the individual arguments ProcessStartInfo.ArgumentList
    // holds back into the single command-line string the runas verb
    // needs (it doesn't accept an argument array), escaping embedded
    // quotes/backslashes per the standard Windows convention.
    private static string Join(IEnumerable<string> arguments)
    {
        var sb = new System.Text.StringBuilder();
        foreach (string argument in arguments)
        {
            if (sb.Length > 0)
            {
                sb.Append(' ');
            }

            // Arguments with no space, tab or quote are appended bare. An empty argument becomes
            // "" so it still occupies a position.
            if (argument.Length == 0 || argument.IndexOfAny([' ', '\t', '"']) >= 0)
            {
                sb.Append('"');
                int backslashes = 0;
                foreach (char c in argument)
                {
                    if (c == '\\')
                    {
                        backslashes++;
                        continue;
                    }

                    if (c == '"')
                    {
                        // Backslashes before a quote are doubled, plus one to escape the quote
                        // itself: a\"b becomes "a\\\"b".
                        sb.Append('\\', backslashes * 2 + 1).Append('"');
                    }
                    else
                    {
                        // Backslashes not followed by a quote are literal and are kept as is.
                        sb.Append('\\', backslashes).Append(c);
                    }

                    backslashes = 0;
                }

                // Trailing backslashes are doubled so they don't escape the closing quote: C:\My
                // Dir\ becomes "C:\My Dir\\".
                sb.Append('\\', backslashes * 2).Append('"');
            }
            else
            {
                sb.Append(argument);
            }
        }

        return sb.ToString();
    }

    internal static string JoinForTest(IEnumerable<string> arguments) => Join(arguments);
}
