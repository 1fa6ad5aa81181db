using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml;
using Microsoft.Win32;
using Xunit;

namespace SsmsInstallation.Tests
{
    /// <summary>
    /// Starts the built exe with mono as the installer starts it, with a registry store and a
    /// per-user folder of the tests' own. One class, so that the tests, which share the AddIns
    /// folder, run one at a time.
    /// </summary>
    public class InstallerTests : IDisposable
    {
        /// <summary>
        /// The process id in the name keeps two test runs on one machine from sharing a registry
        /// store or config folder.
        /// </summary>
        static readonly string Work = Path.Combine(Path.GetTempPath(), "ssms-tests-" + Process.GetCurrentProcess().Id);
        static readonly string Config = Path.Combine(Work, "config");
        /// <summary>
        /// This folder is not under Work, so it is deleted as a whole and refilled by every test.
        /// </summary>
        static readonly string AddIns = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Application Data", "Microsoft", "MSEnvShared", "AddIns");
        static readonly string Menus = Path.Combine(AddIns, "Menus");
        static readonly string[] AddInFiles =
        {
            "Dell.ToadCommunication.dll", "Dell.ToadGeneral.dll", "Dell.ToadSSMSAddin.AddIn", "Dell.ToadSSMSAddin.dll",
            "Dell.ToadSSMSAddin.dll.config", "Dell.ToadSSMSAddinCore.dll", "Dell.ToadCommunication35.dll", "Dell.ToadGeneral35.dll",
            "Dell.ToadSSMSAddin35.dll", "Dell.ToadSSMSAddin35.dll.config", "Dell.ToadSSMSAddinCore35.dll",
        };
        static readonly string[] MenuFiles = { "DbContextMenu.xaml", "ServerContextMenu.xaml", "DbContextMenu35.xaml", "ServerContextMenu35.xaml" };
        /// <summary>
        /// A key that the tests expect the exe to create by importing the sample .reg files.
        /// </summary>
        const string ImportedKey = @"SOFTWARE\Microsoft\.NETFramework\v4.0.30319\AssemblyFoldersEx\SampleAddIn";
        // The key under which IfMultipleTssInstallationsExists counts the recorded installs.
        const string RecordedInstalls = @"SOFTWARE\Quest Software";

        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own GUID folder.
        /// </summary>
        readonly string installFolder = Path.Combine(Work, Guid.NewGuid().ToString());

        static InstallerTests()
        {
            // Set before the first registry call of this process; the exe and the stand-ins inherit them.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Work, "registry"));
            // Mono resolves the per-user application data folder from XDG_CONFIG_HOME, so the log
            // folders land under Config, which the constructor clears.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Config);
            // Lets mono resolve backslash paths and paths whose case differs from the files on
            // disk.
            Environment.SetEnvironmentVariable("MONO_IOMAP", "all");
        }

        public InstallerTests()
        {
            if (Directory.Exists(AddIns))
                Directory.Delete(AddIns, true);
            if (Directory.Exists(Config))
                Directory.Delete(Config, true);
            // With false as the second argument, a missing key is skipped rather than raising an
            // error, so the first test can start from an empty store.
            Registry.LocalMachine.DeleteSubKeyTree(ImportedKey, false);
            Registry.LocalMachine.DeleteSubKeyTree(RecordedInstalls, false);

            string sample = Path.Combine(FindRepository(), "stubs", "sample", "SSMSInstallation");
            Directory.CreateDirectory(Path.Combine(installFolder, "SSMSInstallation"));
            foreach (string file in Directory.GetFiles(sample))
                File.Copy(file, Path.Combine(installFolder, "SSMSInstallation", Path.GetFileName(file)));
        }

        /// <summary>
        /// Only the per-test folder is removed; the shared folder and the keys stay until the next
        /// constructor clears them.
        /// </summary>
        public void Dispose()
        {
            Directory.Delete(installFolder, true);
        }

        [Fact]
        public void InstallPlacesFilesPointsAddInAtDllImportsKeyAndSavesLog()
        {
            // The log folder exists before the run, and the check afterwards looks for SsmsLog.txt
            // inside it.
            string logFolder = MakeLogFolder("B");

            Run("B", installFolder);

            AssertSharedFilesInPlace();
            var addIn = new XmlDocument();
            addIn.Load(Path.Combine(AddIns, "Dell.ToadSSMSAddin.AddIn"));
            // Backslashes are turned into slashes so that the path the exe writes compares equal
            // to the one Path.Combine builds under mono.
            Assert.Equal(Path.Combine(AddIns, "Dell.ToadSSMSAddin.dll"), addIn["Extensibility"]["Addin"]["Assembly"].InnerText.Replace('\\', '/'));
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(ImportedKey))
                Assert.Equal(@"C:\ProgramData\Application Data\Microsoft\MSEnvShared\AddIns", key?.GetValue(""));
            Assert.True(File.Exists(Path.Combine(logFolder, "SsmsLog.txt")));
        }

        [Fact]
        public void UninstallWithOneRecordedInstallRemovesFilesMenusAndKeysWithTheirChildren()
        {
            // With a single recorded install, uninstall is expected to remove the shared files.
            RecordInstalls(@"Sample SQL Server\6.1");
            // A child key after its parent, as an export lists them.
            File.AppendAllText(Path.Combine(installFolder, "SSMSInstallation", "RegisterAddIn35.reg"),
                "\r\n[HKEY_LOCAL_MACHINE\\" + ImportedKey + "\\Child]\r\n\"Name\"=\"Value\"\r\n");
            Run("B", installFolder);

            Run("TUninstall", installFolder);

            // This passes only when none of the listed files is still in AddIns.
            Assert.DoesNotContain(AddInFiles, file => File.Exists(Path.Combine(AddIns, file)));
            Assert.False(Directory.Exists(Menus));
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(ImportedKey))
                Assert.Null(key);
        }

        [Fact]
        public void UninstallWithTwoRecordedInstallsKeepsSharedFiles()
        {
            // With two recorded installs, uninstall is expected to keep the shared files and print
            // that it does.
            RecordInstalls(@"Sample SQL Server\6.1", @"Other SQL Server\6.2");
            Run("B", installFolder);

            string output = Run("TUninstall", installFolder);

            Assert.Contains("Shared SSMS files will remain.", output);
            AssertSharedFilesInPlace();
        }

        [Fact]
        public void ProductTypeStartingWithFInstallsEvenWhenItSaysUninstall()
        {
            Run("FUninstall", installFolder);

            AssertSharedFilesInPlace();
        }

        [Fact]
        public void FailedInstallReportsExceptionAndSavesFailureLogForItsProductType()
        {
            // Removing a menu file that install needs makes the run fail, and the failure log is
            // expected under the folder for product type T.
            File.Delete(Path.Combine(installFolder, "SSMSInstallation", "DbContextMenu35.xaml"));
            string logFolder = MakeLogFolder("T");

            string output = Run("T", installFolder);

            Assert.Contains("FileNotFoundException", output);
            Assert.True(File.Exists(Path.Combine(logFolder, "SsmsFailureLog.txt")));
        }

        [Fact]
        public void NoParametersEndsAfterMessageBoxesWithoutFailureLog()
        {
            MakeLogFolder("");

            string output = Run();

            Assert.Contains("Exception Caught!", output);
            // With no arguments, not even an empty log file may appear under Config.
            Assert.Empty(Directory.GetFiles(Config, "*", SearchOption.AllDirectories));
        }

        static void AssertSharedFilesInPlace()
        {
            Assert.All(AddInFiles, file => Assert.True(File.Exists(Path.Combine(AddIns, file)), file));
            Assert.All(MenuFiles, file => Assert.True(File.Exists(Path.Combine(Menus, file)), file));
        }

        static void RecordInstalls(params string[] versionKeys)
        {
            foreach (string versionKey in versionKeys)
                Registry.LocalMachine.CreateSubKey(RecordedInstalls + @"\" + versionKey).Close();
        }

        static string MakeLogFolder(string productType)
        {
            // The program returns a backslash path, and it is turned into one that mono can
            // create.
            string folder = Program.GetAppDataQuestPath(productType).Replace('\\', '/');
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// Runs the exe to its end and returns what it printed; a message box waits for OK, so
        /// Return is pressed on the display until the exe ends, within a time limit. The program
        /// catches its own exceptions, so any exit code but 0 is a crash.
        /// </summary>
        static string Run(params string[] args)
        {
            string exe = typeof(Program).Assembly.Location;
            var start = new ProcessStartInfo("mono", string.Join(" ", new[] { exe }.Concat(args).Select(arg => "\"" + arg + "\"")))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            };
            using (Process process = Process.Start(start))
            {
                // Output is read in the background while the loop waits, so a full pipe cannot
                // stall the exe.
                var output = process.StandardOutput.ReadToEndAsync();
                var clock = Stopwatch.StartNew();
                // The loop polls every 500 ms. After 60 seconds it kills the exe and throws with
                // the output gathered so far.
                while (!process.WaitForExit(500))
                {
                    if (clock.Elapsed > TimeSpan.FromSeconds(60))
                    {
                        process.Kill();
                        throw new TimeoutException("The exe did not end: " + output.Result);
                    }
                    // Each Return goes to the focused window and closes a waiting message box.
                    // Waiting for xdotool keeps the key presses from piling up.
                    using (Process key = Process.Start(new ProcessStartInfo("xdotool", "key Return") { UseShellExecute = false }))
                        key.WaitForExit();
                }
                Assert.True(process.ExitCode == 0, "The exe failed: " + output.Result);
                return output.Result;
            }
        }

        static string FindRepository()
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            // The search walks up from the test binaries until it finds a folder holding stubs.
            // Trimming the slash matters: /repo/bin/ would otherwise give /repo/bin again rather
            // than /repo.
            while (!Directory.Exists(Path.Combine(folder, "stubs")))
                folder = Path.GetDirectoryName(folder.TrimEnd('/'));
            return folder;
        }
    }
}
