using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using SwivelSettings;

namespace ACDUpdate {
    class Program {
        private const string CUSTOM_CONFIG = "acd.xml";
        private const string NEW_CONFIG = "acd_in.xml";
        private const string EFFECTIVE_CONFIG = "scps.xml";
        private readonly StringBuilder logger;
        private Program() {
            logger = new StringBuilder();
        }
        public void LogDebug(string message) {
            logger.Append(message);
        }
        public void LogDebugLine(string message) {
            LogDebug(message + "\n");
        }
        private void LogList(List<string> items) {
            if (items == null) {
                LogDebug("null");
            } else if (items.Count == 0) {
                LogDebug("empty");
            } else {
                // The flag marks that an item was already written, so commas go only between
                // items.
                var itemWritten = false;
                foreach (var item in items) {
                    if (itemWritten) {
                        LogDebug(",");
                    } else {
                        itemWritten = true;
                    }

                    LogDebug(item);
                }
            }

            LogDebug("\n");
        }
        const string SAVE_ENCRYPTED_EXECUTABLE = "ExportEncrypted.exe";
        static void Main() {
            // Only temporary until having made log of current configuration
            var exportEncryptedPath = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName) + "\\"+ SAVE_ENCRYPTED_EXECUTABLE;
            // The helper runs elevated and is waited for, so its export finishes before settings
            // are read; it is skipped when the executable is absent.
            if (File.Exists(exportEncryptedPath)) {
                var process = new Process {
                    StartInfo = new ProcessStartInfo {
                        FileName = exportEncryptedPath,
                        UseShellExecute = true,
                        Verb = "runas"
                    }
                };
                process.Start();
                process.WaitForExit();
            }

            new Program().Run();
            // Only temporary until compatibility with AuthControlSettings is no longer neeed
            if (File.Exists(exportEncryptedPath)) {
                // Runs again with argument "U" only after Run has written the effective file.
                var process = new Process {
                    StartInfo = new ProcessStartInfo {
                        FileName = exportEncryptedPath,
                        Arguments = "U",
                        UseShellExecute = true,
                        Verb = "runas"
                    }
                };
                process.Start();
                process.WaitForExit();
            }
        }

        /// <summary>
        /// Order matters: custom file then delivered file are applied over the saved settings, so
        /// the delivered file wins on any value both set; each step's trusted users are logged to
        /// show what changed.
        /// </summary>
        private void Run() {
            // Work with current configuration
            var loginSettings = SwivelSettings.LoginSettings.Instance;
            // Get the current configuration from stored encrypted settings
            // It comes from legacy AuthenticationManager storage or (from V5.7.27) embedded SwivelSettings class storage
            loginSettings.GetSavedEncryptedSettings();
            // This is now the actual configuration, but make sure to save them to the embedded storage
            // A check is needed on original configuration legacy setting due to this
            var legacy = loginSettings.Legacy;
            // Legacy must be read before Save, since the check on the original storage is needed
            // later for the migrate argument.
            if (legacy) {
                loginSettings.Save();
            }

            LogDebug("Trusted users from current configuration: ");
            LogList(loginSettings.TrustedUserList);
            // Check if a custom configuration file exists to be applied
            var currentFolder = AppDomain.CurrentDomain.BaseDirectory;

            var customPath = currentFolder + CUSTOM_CONFIG;
            if (File.Exists(customPath)) {
                // A failing file is swallowed so the previous settings stay in effect and the
                // remaining steps still run.
                try {
                    loginSettings.UpdateFromFile(customPath);
                } catch {
                }
            }

            LogDebug("Trusted users after custom configuration: ");
            LogList(loginSettings.TrustedUserList);
            var newPath = currentFolder + NEW_CONFIG;
            if (File.Exists(newPath)) {
                try {
                    loginSettings.UpdateFromFile(newPath);
                } catch {
                }
            }

            LogDebug("Trusted users after embedded configuration: ");
            LogList(loginSettings.TrustedUserList);
            // At the end save to the XML configuration current effective configuration
            var xmlPath = currentFolder + EFFECTIVE_CONFIG;
            // migrate is passed as the opposite of the legacy flag read before the first save, so
            // it reflects where the settings came from, not the embedded storage just written.
            loginSettings.SaveToFile(xmlPath, encrypted:true, migrate:!legacy);

            // The log is written only at the end of Run; an exception before this loses it.
            using (var outputFile = new StreamWriter(currentFolder + "ACDUpdate.log")) {
                outputFile.Write(logger);
            }
        }
    }
}
