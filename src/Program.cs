/*
 * Starts the desktop application. It installs message-box handlers for unhandled exceptions, loads
 * appsettings.json into a static configuration, picks an English or Russian UI, and records a
 * .sapflow or .sapproj path from the first command-line argument. A license gate then runs before
 * MainForm opens. A stored license is checked by signature, then by offline payload rules, then
 * online, and any failure opens the license dialog with a reason for the user. Only a passing
 * check or a confirmed dialog lets MainForm start with the captured path.
 */
using System;
using System.Windows.Forms;
using Microsoft.Extensions.Configuration;

namespace SAPMassUploader
{
    static class Program
    {
        /// <summary>
        /// Set once in Main before the license check. Configuration hands it to the license policy
        /// and LicenseForm, so reading it earlier gives null.
        /// </summary>
        private static IConfiguration _configuration;

        internal static IConfiguration Configuration => _configuration;

        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // Глобальный обработчик ошибок
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            // Because CatchException is set just above, exceptions on the UI thread come here and
            // are shown in a message box instead of ending the process.
            Application.ThreadException += (s, e) =>
            {
                MessageBox.Show($"Необработанное исключение:\n\n{e.Exception.ToString()}",
                    "Ошибка приложения", MessageBoxButtons.OK, MessageBoxIcon.Error);
            };

            // Covers exceptions that reach no other handler, including ones thrown in Main before
            // Application.Run, such as a missing appsettings.json.
            AppDomain.CurrentDomain.UnhandledException += (s, e) =>
            {
                MessageBox.Show($"Критическая ошибка:\n\n{e.ExceptionObject?.ToString()}",
                    "Ошибка приложения", MessageBoxButtons.OK, MessageBoxIcon.Error);
            };

            // Load configuration from appsettings.json
            string basePath = AppDomain.CurrentDomain.BaseDirectory;
            // optional: false makes Build throw when appsettings.json is not in the base
            // directory.
            _configuration = new ConfigurationBuilder()
                .SetBasePath(basePath)
                .AddJsonFile("appsettings.json", optional: false)
                .Build();

            // Initialize localization
            string currentLanguage = System.Configuration.ConfigurationManager.AppSettings["Language"] ?? "en";
            // The language comes from the app settings rather than the JSON configuration built
            // above. Any value other than exactly "ru" falls back to "en", including a missing key
            // or "ru-RU".
            Localization.CurrentLanguage = currentLanguage == "ru" ? "ru" : "en";

            System.Threading.Thread.CurrentThread.CurrentUICulture =
                Localization.IsRussian ? new System.Globalization.CultureInfo("ru-RU") : new System.Globalization.CultureInfo("en");

            // Capture args before license check so they can be passed after activation
            string launchPath = null;
            string[] appArgs = Environment.GetCommandLineArgs();
            // Index 0 is the executable, so only the first real argument is considered. For
            // example, " plan.SAPFLOW " is trimmed and accepted because the extension test ignores
            // case; any other file leaves launchPath null.
            if (appArgs != null && appArgs.Length >= 2)
            {
                string arg = appArgs[1].Trim();
                if (arg.Length > 0 &&
                    (arg.EndsWith(".sapflow", StringComparison.OrdinalIgnoreCase) ||
                     arg.EndsWith(".sapproj", StringComparison.OrdinalIgnoreCase)))
                {
                    launchPath = arg;
                }
            }

            // Returning here ends Main without starting a message loop, so a declined license
            // closes the application.
            if (!RunLicenseCheck())
                return;

            Application.Run(new MainForm(launchPath));
        }

        /// <summary>
        /// Returns true when the application may start. The signature is checked first so an
        /// altered payload is never trusted. The payload is then checked locally against this
        /// device, and only then is the server asked. With no stored license, the dialog opens
        /// directly and its outcome is the result.
        /// </summary>
        private static bool RunLicenseCheck()
        {
            if (Licensing.LicenseFileStorage.TryLoad(out Licensing.LicenseFile license))
            {
                var policy = new Licensing.LicensePolicy(Configuration);
                string publicKeyPem = Licensing.LicenseVerifier.GetPublicKeyPem();
                // The signature is checked over the stored raw payload text when there is one,
                // since re-serializing the parsed payload may not reproduce the signed text.
                // Canonicalize is used only when the raw text is empty.
                string canonical = !string.IsNullOrEmpty(license.Token.PayloadRaw)
                    ? license.Token.PayloadRaw
                    : Licensing.LicenseVerifier.Canonicalize(license.Token.Payload);
                if (string.IsNullOrEmpty(publicKeyPem) ||
                    !Licensing.LicenseValidator.VerifySignature(canonical, license.Token.Signature, publicKeyPem))
                {
                    // A missing public key or a failed signature deletes the stored file, so it is
                    // not tried again on the next start.
                    Licensing.LicenseFileStorage.Delete();
                    return ShowLicenseFormAndContinue("License signature is invalid. Please enter a valid license key.");
                }
                string currentDeviceHash = Licensing.DeviceHelper.GenerateDeviceHash();
                if (!policy.IsPayloadValid(license.Token.Payload, currentDeviceHash))
                {
                    string reason = GetOfflineFailureReason(license.Token.Payload, currentDeviceHash);
                    // Device mismatch is recognised only from the wording returned by
                    // GetOfflineFailureReason. Changing that message changes whether the file is
                    // deleted.
                    if (!IsLikelyDeviceMismatchReason(reason))
                    {
                        // Other failures leave the local file unusable, so remove it.
                        // Device mismatch must preserve the stored key for Activate.
                        Licensing.LicenseFileStorage.Delete();
                    }
                    return ShowLicenseFormAndContinue(reason);
                }
                // Task.Run moves the async call to the thread pool and blocks on it there. This
                // way its continuations do not need the UI thread that is waiting here.
                var validateResult = System.Threading.Tasks.Task.Run(async () =>
                    await policy.ValidateOnlineAsync(license)
                ).GetAwaiter().GetResult();
                if (validateResult.Success)
                    return true;
                // Unlike the offline branch, an online failure keeps the stored license file.
                return ShowLicenseFormAndContinue(GetFriendlyOnlineError(validateResult.Message));
            }

            return ShowLicenseFormAndContinue();
        }

        /// <summary>Returns a clear user message when offline license check fails (expired, device mismatch, invalid).</summary>
        private static string GetOfflineFailureReason(System.Text.Json.Nodes.JsonObject payload, string currentDeviceHash)
        {
            try
            {
                // Rules are tested in order: revoked, expired, other device. A payload that is
                // both revoked and expired therefore reports revocation.
                if (payload == null)
                    return "License data is missing. Please enter your license key.";
                // 1) Revoked
                if (payload["isRevoked"] is System.Text.Json.Nodes.JsonValue jvRevoked &&
                    jvRevoked.TryGetValue<bool>(out bool isRevoked) && isRevoked)
                    return "Your license has been revoked.\nPlease contact support.";
                // 2) Expired (use "expiresAt" from server)
                DateTime expires = DateTime.MinValue;
                // Keys are tried in this order and the first one that yields a date wins. A
                // DateTime value is used directly; otherwise a string is parsed with
                // RoundtripKind. A result that is not UTC is relabelled as UTC without converting
                // its clock time.
                foreach (var key in new[] { "expiresAt", "ExpiresAt", "Expiration", "expiration" })
                {
                    if (payload[key] is System.Text.Json.Nodes.JsonValue jv)
                    {
                        if (jv.TryGetValue<DateTime>(out DateTime d))
                        {
                            expires = d.Kind == DateTimeKind.Utc ? d : DateTime.SpecifyKind(d, DateTimeKind.Utc);
                            break;
                        }
                        if (jv.TryGetValue<string>(out string s) && DateTime.TryParse(s, null, System.Globalization.DateTimeStyles.RoundtripKind, out DateTime parsed))
                        {
                            expires = parsed.Kind == DateTimeKind.Utc ? parsed : DateTime.SpecifyKind(parsed, DateTimeKind.Utc);
                            break;
                        }
                    }
                }
                // MinValue means no readable expiry was found, so the expiry rule is skipped
                // rather than failing.
                if (expires != DateTime.MinValue && expires < DateTime.UtcNow)
                    return $"Your license expired on {expires.ToLocalTime():dd.MM.yyyy}.\nPlease contact support to renew.";
                // 3) Device bound to another device (use "deviceHash" from server payload)
                string payloadDevice = payload["deviceHash"]?.GetValue<string>();
                // A missing or empty deviceHash skips this rule, and the comparison ignores case.
                // A non-string deviceHash makes GetValue throw, which ends in the catch below.
                if (!string.IsNullOrEmpty(payloadDevice) && !string.Equals(payloadDevice, currentDeviceHash, StringComparison.OrdinalIgnoreCase))
                    return "This license is registered to a different device.\nPlease contact support.";
                // 4) Invalid or other
                return "Your license is no longer valid. Please enter a new license key.";
            }
            catch { return "License data could not be read. Please enter your license key."; }
        }

        /// <summary>Translates license server errors into user-friendly messages.</summary>
        private static string GetFriendlyOnlineError(string raw)
        {
            if (string.IsNullOrEmpty(raw))
                return "License validation failed. Please contact support.";

            // Rules are substring tests in order, and the first match wins, so order settles
            // overlaps. "server timeout" gets the connection message because that test comes
            // before "server". "invalid device" gets the device message.
            string lower = raw.ToLowerInvariant();

            if (lower.Contains("revoked"))
                return "Your license has been revoked.\nPlease contact support.";

            if (lower.Contains("expired"))
                return "Your license has expired.\nPlease contact support to renew.";

            if (lower.Contains("device"))
                return "This license is registered to a different device.\nPlease contact support.";

            if (lower.Contains("not found"))
                return "License key not found. Please check your license key.";

            if (lower.Contains("too many") || lower.Contains("attempts"))
                return "Too many activation attempts. Please try again later.";

            if (lower.Contains("connect") || lower.Contains("network") || lower.Contains("timed out") || lower.Contains("timeout"))
                return "Cannot connect to the license server.\nPlease check your internet connection and try again.";

            if (lower.Contains("server error") || lower.Contains("server"))
                return "The license server is temporarily unavailable.\nPlease try again later.";

            if (lower.Contains("invalid") || lower.Contains("validation failed"))
                return "License key is invalid or has expired.\nPlease contact support.";

            return "License validation failed. Please contact support.";
        }

        private static bool IsLikelyDeviceMismatchReason(string reason)
        {
            if (string.IsNullOrWhiteSpace(reason))
                return false;
            string lower = reason.ToLowerInvariant();
            // Matches the mismatch text from GetOfflineFailureReason; a null or blank reason is
            // false.
            return lower.Contains("different device") || lower.Contains("registered to a different device");
        }

        private static bool ShowLicenseFormAndContinue(string initialError = null)
        {
            using (var form = new Licensing.LicenseForm(Configuration, initialError))
            {
                // Both the dialog result and the form's own DialogResultOK flag must indicate
                // success. Any other way of closing returns false, and Main then exits.
                if (form.ShowDialog() != DialogResult.OK || !form.DialogResultOK)
                    return false;
                return true; // license activated — caller launches MainForm
            }
        }
    }
}
