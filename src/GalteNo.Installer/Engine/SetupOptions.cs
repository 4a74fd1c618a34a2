/*
 * Parses the setup command line into named values and bare flags, both matched case-insensitively.
 * It also works out the run mode from those switches and from the executable's own file name.
 * Other code reads the results through the typed properties or Get.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace GalteNo.Installer.Engine
{
    internal sealed class SetupOptions
    {
        private readonly Dictionary<string, string> _values = new(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _flags = new(StringComparer.OrdinalIgnoreCase);

        public SetupOptions(string[] args)
        {
            Args = args;

            for (int i = 0; i < args.Length; i++)
            {
                string a = args[i];

                // /D=path arrives as one token and is stored under D with surrounding quotes
                // trimmed.
                if (a.StartsWith("/D=", StringComparison.OrdinalIgnoreCase))
                {
                    // تنها یک پارامتر استثنایی در NSIS
                    _values["D"] = a.Substring(3).Trim('"');
                    continue;
                }

                // A switch followed by a token not starting with a slash becomes a name/value pair
                // and consumes that token; e.g. "/S /target C:\X" gives flag S and target=C:\X.
                if (a.StartsWith("/", StringComparison.Ordinal) && i + 1 < args.Length && !args[i + 1].StartsWith("/", StringComparison.Ordinal))
                {
                    _values[a.Substring(1)] = args[++i];
                    continue;
                }

                if (a.StartsWith("/", StringComparison.Ordinal))
                {
                    _flags.Add(a.Substring(1));
                }
            }

            // اینکه فایل برای چه اجرا شده، از نام خودِ فایل اجرایی هم معلوم می‌شود
            string self = Path.GetFileNameWithoutExtension(SystemIntegration.SelfPath) ?? string.Empty;
            // Uninstall takes priority (/uninstall flag or an executable named Uninstall), then
            // update (an apply value or an executable named Updater); anything else is install.
            Mode = _flags.Contains("uninstall") || self.Equals("Uninstall", StringComparison.OrdinalIgnoreCase)
                ? SetupMode.Uninstall
                : _values.ContainsKey("apply") || self.Equals("Updater", StringComparison.OrdinalIgnoreCase)
                    ? SetupMode.Update
                    : SetupMode.Install;
        }

        public string[] Args { get; }

        public SetupMode Mode { get; }

        public bool Silent => _flags.Contains("S");

        // نسخه دوباره از temp اجرا شده تا روی فایل‌هایی که همین الان پس کشیده
        // می‌شوند کار نکند (حذف، و به‌روزرسانی خودکار)
        public bool FromTemp => _flags.Contains("from-temp");

        public bool NoLaunch => _flags.Contains("nolaunch");

        public bool NoShortcuts => _flags.Contains("noshortcuts");

        /// <summary>
        /// /D takes precedence over /target when both are given.
        /// </summary>
        public string? Folder => Get("D") ?? Get("target");

        /// <summary>
        /// Returns null for absent names; bare flags are never visible here.
        /// </summary>
        public string? Get(string name) => _values.TryGetValue(name, out string? value) ? value : null;
    }
}
