/*
 * Runs the bridge executable as a child process through Programs.Run and checks its exit code and
 * printed text for each command-line switch. --version exits 0, a licence status on an unlicensed
 * machine exits 2, and a refused key exits 1. A key may be given as separate words or as the path
 * of a file whose text contains it.
 */
using System.IO;
using Xunit;

namespace VsMcp.Tests
{
    public class BridgeCliTests
    {
        [Fact]
        public void VersionPrintsTheAssemblyVersion()
        {
            var (code, output) = Programs.Run(Programs.Bridge, null, "--version");
            Assert.Equal(0, code);
            Assert.Equal("1.0.0", output.Trim());
        }

        [Fact]
        public void LicenseStatusIsRefusedWithStateAndMachineId()
        {
            var (code, output) = Programs.Run(Programs.Bridge, null, "--license");
            Assert.Equal(2, code);
            Assert.Contains("State: NotLicensed", output);
            // The machine id is matched as exactly 16 uppercase hexadecimal digits.
            Assert.Matches(@"Machine ID: [0-9A-F]{16}", output);
            Assert.Contains("Buy or renew:", output);
        }

        [Fact]
        public void LicenseKeysFromWordsOrAFileAreRejected()
        {
            var (code, output) = Programs.Run(Programs.Bridge, null, "--license", "OBRENIX1-AAAA", "BBBB");
            Assert.Equal(1, code);
            Assert.Contains("rejected", output);

            string file = Path.GetTempFileName();
            File.WriteAllText(file, "Your key: OBRENIX1-AAAA-BBBB");
            (code, output) = Programs.Run(Programs.Bridge, null, "--license", file);
            // Deleted before the assertions, so a failing check still removes the temporary file.
            File.Delete(file);
            Assert.Equal(1, code);
            Assert.Contains("rejected", output);
        }
    }
}
