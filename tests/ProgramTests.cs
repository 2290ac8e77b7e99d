/*
 * Runs the built ACDUpdate program in a fresh temporary folder, then checks the trusted-user log
 * it writes and the scps.xml it saves. Each test lays out storage and configuration files, starts
 * the program and reads its output back through LoginSettings. The shared Instance of
 * LoginSettings also seeds the legacy storage. The log gives three values, from the current,
 * custom and embedded configuration, in that order.
 */
using System;
using System.Diagnostics;
using System.IO;
using SwivelSettings;
using Xunit;

namespace ACDUpdate.Tests {
    public class ProgramTests {
        private const string LOG = "ACDUpdate.log";
        private const string SCPS = "scps.xml";
        /// <summary>
        /// xUnit builds a new class instance for each test, so each test gets its own folder; the
        /// trailing slash lets file names be appended directly.
        /// </summary>
        private readonly string folder = Directory.CreateTempSubdirectory("acdupdate").FullName + "/";

        // Runs the built program as a user does: with no arguments, from its own folder.
        private string[] Run(string custom, string delivered) {
            foreach (var file in new[] { "ACDUpdate.dll", "ACDUpdate.runtimeconfig.json" }) {
                File.Copy(AppContext.BaseDirectory + file, folder + file, true);
            }

            // A null text leaves that file absent, since any copy from an earlier run is deleted
            // first.
            foreach (var (name, text) in new[] { ("acd.xml", custom), ("acd_in.xml", delivered) }) {
                File.Delete(folder + name);
                if (text != null) {
                    File.WriteAllText(folder + name, text);
                }
            }

            using (var process = Process.Start(new ProcessStartInfo("dotnet", "ACDUpdate.dll") { WorkingDirectory = folder })) {
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
            }

            return File.ReadAllLines(folder + LOG);
        }
        private static string List(string names) {
            return "<LoginSettings><TrustedUserList>" + names + "</TrustedUserList></LoginSettings>";
        }

        [Fact]
        public void LegacySettingsMoveToEmbeddedStorageAndFilesApplyInOrder() {
            var settings = LoginSettings.Instance;
            File.WriteAllText(folder + "seed.xml", List("root"));
            settings.UpdateFromFile(folder + "seed.xml");
            // Only the legacy file exists in the new folder, so the program starts from legacy
            // storage, as its base directory is this folder.
            settings.SaveToFile(folder + "AuthenticationManager.xml", encrypted:true, migrate:false);

            Assert.Equal(new[] {
                "Trusted users from current configuration: root",
                "Trusted users after custom configuration: alice,bob",
                "Trusted users after embedded configuration: carol"
            }, Run(List("alice,bob"), List("carol")));
            var scps = File.ReadAllText(folder + SCPS);
            Assert.Contains("Migrate=\"false\"", scps);
            // The saved list is encrypted, so the plain name must not show.
            Assert.DoesNotContain("carol", scps);
            settings.UpdateFromFile(folder + SCPS);
            Assert.Equal(new[] { "carol" }, settings.TrustedUserList);

            // The legacy settings now stand in the embedded storage, which a later run reads.
            File.Delete(folder + "AuthenticationManager.xml");
            // The custom file is cut-off XML, and the log shows it left root in place; an empty
            // TrustedUserList element gives an empty list, logged as empty.
            Assert.Equal(new[] {
                "Trusted users from current configuration: root",
                "Trusted users after custom configuration: root",
                "Trusted users after embedded configuration: empty"
            }, Run("<LoginSettings><TrustedUserList>", "<LoginSettings><TrustedUserList/></LoginSettings>"));
            Assert.Contains("Migrate=\"true\"", File.ReadAllText(folder + SCPS));
            settings.UpdateFromFile(folder + SCPS);
            Assert.Empty(settings.TrustedUserList);
        }

        [Fact]
        public void NoSettingsAnywhereLogNull() {
            var lines = Run("<LoginSettings/>", null);
            // Each line's value follows the first ": ", so "...configuration: null" gives null.
            Assert.Equal(new[] { "null", "null", "null" }, Array.ConvertAll(lines, line => line.Split(": ")[1]));
            // SaveToFile writes no element while the list is null.
            Assert.DoesNotContain("TrustedUserList", File.ReadAllText(folder + SCPS));
        }
    }
}
