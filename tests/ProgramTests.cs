/*
 * Runs the built uninstaller end to end. Each test writes a registration line for the product name
 * found in the program's source, may add a cbfs.cab package, types keys into the program and then
 * checks its output and the registration file it leaves behind. xUnit makes a new instance for
 * each test, so each test gets its own folder, and Dispose deletes it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Xunit;

namespace DriverUninstaller.Tests
{
    // Runs the built program in a pseudo-terminal (Console.ReadKey throws on redirected input),
    // each run in its own folder, which is both its working folder and its TMPDIR, where the
    // CallbackFS stand-in keeps the driver's registrations.
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// Takes the word inside the first FindProcess("...") call in Program.cs, so the
        /// registrations and the fake main application use the name the program looks for.
        /// </summary>
        private static readonly string ProductName = Regex.Match(File.ReadAllText(ProgramSource()), "FindProcess\\(\"(\\w+)\"\\)").Groups[1].Value;

        private readonly string Folder = Directory.CreateTempSubdirectory().FullName;

        private string RegistrationFile => Path.Combine(Folder, "cbfs-driver.txt");

        public void Dispose()
        {
            Directory.Delete(Folder, true);
        }

        /// <summary>
        /// CallerFilePath gives this test file's path at compile time, so Program.cs is found
        /// beside the sources rather than in the build output.
        /// </summary>
        private static string ProgramSource([CallerFilePath] string TestFile = "")
        {
            return Path.Combine(Path.GetDirectoryName(TestFile), "../Driver_Uninstaller/Program.cs");
        }

        private string Register(string Line)
        {
            // Overwrites the whole file with one line and returns the exact text, so a test can
            // check that the file was left unchanged.
            var Registration = ProductName + " " + Line + "\n";
            File.WriteAllText(RegistrationFile, Registration);
            return Registration;
        }

        private string Run(string Input, string Package = null)
        {
            if (Package != null)
            {
                File.WriteAllText(Path.Combine(Folder, "cbfs.cab"), Package);
            }

            // script runs the program in a pseudo-terminal: -q keeps it quiet, -e passes on the
            // exit code, -c names the command, and /dev/null discards the transcript.
            var Start = new ProcessStartInfo("script") { WorkingDirectory = Folder, RedirectStandardInput = true, RedirectStandardOutput = true };
            Start.ArgumentList.Add("-qec");
            Start.ArgumentList.Add("dotnet " + Path.Combine(AppContext.BaseDirectory, "DriverUninstaller.dll"));
            Start.ArgumentList.Add("/dev/null");
            Start.Environment["TMPDIR"] = Folder + "/";

            using var Script = Process.Start(Start);
            // The read starts before any input is written, so a full output pipe cannot stall the
            // program while the test writes.
            var Output = Script.StandardOutput.ReadToEndAsync();
            Script.StandardInput.Write(Input);
            Script.StandardInput.Close();

            // After 30 seconds the process tree is killed and the output so far is returned, so a
            // program stuck waiting for a key makes the asserts fail instead of hanging.
            if (!Script.WaitForExit(30000))
            {
                Script.Kill(true);
            }

            return Output.Result;
        }

        [Fact]
        public void RefusesWhileTheMainApplicationRuns()
        {
            var Registration = Register("0x00050123 0x00020001");
            var Link = Path.Combine(Folder, ProductName.ToUpper());
            // A link named after the product runs sleep 60 under that name, standing in for the
            // running main application.
            File.CreateSymbolicLink(Link, "/bin/sleep");
            using var MainApplication = Process.Start(Link, "60");

            var Output = Run("k");
            MainApplication.Kill();

            Assert.Contains("cannot be uninstalled while", Output);
            Assert.DoesNotContain("Checking driver status", Output);
            Assert.Equal(Registration, File.ReadAllText(RegistrationFile));
        }

        [Fact]
        public void ReportsTheDriverNotInstalled()
        {
            Assert.Contains("The driver is not installed.", Run("k"));
        }

        [Fact]
        public void ReportsAFailedCheck()
        {
            // "0x0005zz" is not hexadecimal, so Convert.ToInt32 throws inside GetModuleStatus.
            Register("0x0005zz 0x00020001");

            Assert.Contains("Failed to check the driver: ", Run("k"));
        }

        [Fact]
        public void PrintsTheVersionAndAsksAgainUntilX()
        {
            var Registration = Register("0x00051000 0x00021001");

            // "z" is rejected and the question repeats; "x" then quits without uninstalling.
            var Output = Run("z\nx\n");

            // 0x00051000 splits into 5 and 0x1000 = 4096, and 0x00021001 into 2 and 4097.
            Assert.Contains("Driver v5.4096.2.4097 is installed.", Output);
            Assert.Contains("Invalid input - try again.", Output);
            Assert.Equal(Registration, File.ReadAllText(RegistrationFile));
        }

        [Fact]
        public void ReportsAMissingPackage()
        {
            var Registration = Register("0x00050123 0x00020001");

            Assert.Contains("(cbfs.cab) is missing", Run("u\nk"));
            Assert.Equal(Registration, File.ReadAllText(RegistrationFile));
        }

        [Fact]
        public void ReportsAPackageThatIsNotACabinet()
        {
            Register("0x00050123 0x00020001");

            // "PK" fails the MSCF header check, so Uninstall throws InvalidDataException.
            Assert.Contains("Failed to uninstall the driver: ", Run("u\nk", "PK"));
        }

        [Fact]
        public void UninstallsADriverThatIsNotLoaded()
        {
            Register("0x00050123 0x00020001");

            Assert.Contains("Driver uninstalled successfully - no reboot required.", Run("u\nk", "MSCF"));
            // Uninstall rewrites the file without the product's line, leaving it empty.
            Assert.Empty(File.ReadAllText(RegistrationFile));
        }

        [Theory]
        [InlineData("r", true)]
        [InlineData("x", false)]
        public void OffersARestartForALoadedDriver(string Key, bool Restarted)
        {
            Register("0x00050123 0x00020001 loaded");

            var Output = Run("u\n" + Key, "MSCF");

            Assert.Contains("You must restart your computer", Output);
            Assert.Equal(Restarted, Output.Contains("a system restart was requested"));
            Assert.Empty(File.ReadAllText(RegistrationFile));
        }
    }
}
