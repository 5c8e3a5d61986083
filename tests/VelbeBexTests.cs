/*
 * Drives the updater's window through start-up, version detection, update, opening the folder and
 * cancelling, and checks the boxes, labels, buttons, dialogs and files that result; one test calls
 * the private zip extractor directly by reflection. Each test writes a Chrome version into a
 * per-user registry key before opening the program, and both the constructor and Dispose delete
 * that key. Most tests return at once when RanInItsOwnProcess reports true, and otherwise drive
 * the window through RunningProgram's Detected, Text, Ui, Click and Dialog calls.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

// One window at a time, and one Chrome record in the registry that each test sets.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Chromedriver_VelbeBex
{
    /// <summary>
    /// The program's jobs, each from its own start, against the stand-ins of stubs/ that the
    /// README's test command puts up. Each test begins with no Chrome recorded.
    /// </summary>
    public class VelbeBexTests : IDisposable
    {
        /// <summary>
        /// Per-user registry path whose version value the tests write to choose what the program
        /// detects.
        /// </summary>
        private const string BLBeacon = "SOFTWARE\\Google\\Chrome\\BLBeacon";

        public VelbeBexTests()
        {
            // Runs the cleanup first as well, so a key left by an aborted earlier run cannot leak
            // into this test.
            Dispose();
        }

        public void Dispose()
        {
            // The false argument makes a missing key no error, so calling this twice, or with
            // nothing recorded, does not throw.
            Registry.CurrentUser.DeleteSubKeyTree(BLBeacon, false);
        }

        /// <summary>
        /// Records an installed Chrome the way its installer does.
        /// </summary>
        private static void InstallChrome(string version)
        {
            // CreateSubKey opens the key if it already exists, so a second call overwrites the
            // version, which the refresh test relies on.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(BLBeacon))
                key.SetValue("version", version);
        }

        private static string DriverInProgramFolder
        {
            // Where a completed update is expected to leave the driver: in the folder of the
            // executable that started the run.
            get { return Path.Combine(Application.StartupPath, "chromedriver.exe"); }
        }

        // Start

        [Fact]
        public void Start_OpensTheWindowAndSettlesWithNoChrome()
        {
            if (RunningProgram.RanInItsOwnProcess(this, nameof(Start_OpensTheWindowAndSettlesWithNoChrome)))
                return;

            using (RunningProgram program = new RunningProgram())
            {
                // With no version value recorded, both the driver box and the Chrome box show
                // their not-found text.
                Assert.Equal("Driver Not Found", program.Detected());
                Assert.Equal("Chrome Not Found", program.Text("TextBox1"));
                Assert.Equal("VelbeBex Pakistan", program.Ui(w => w.Text));
                Assert.Equal("VelbeBex ChromeDriver Updater", program.Text("Label1"));
                Assert.Equal("0%", program.Text("LblPercentage"));
                // Update stays disabled until a driver is found, while Refresh stays usable so
                // detection can be retried.
                Assert.True(program.Ui(w =>
                    w.FormBorderStyle == FormBorderStyle.None &&
                    w.Icon != null &&
                    ((PictureBox)w.Controls["PictureBox1"]).Image != null &&
                    ((TextBox)w.Controls["TextBox1"]).ReadOnly &&
                    ((TextBox)w.Controls["TextBox2"]).ReadOnly &&
                    !w.Controls["BtnUpdate"].Enabled &&
                    w.Controls["BtnRefresh"].Enabled));
            }
        }

        // Detect

        [Fact]
        public void Detect_MatchesTheBuildOnShownAndAgainOnRefresh()
        {
            if (RunningProgram.RanInItsOwnProcess(this, nameof(Detect_MatchesTheBuildOnShownAndAgainOnRefresh)))
                return;

            InstallChrome("120.0.6099.109");

            using (RunningProgram program = new RunningProgram())
            {
                // Build 120.0.6099 exists on the servers, so the driver reported is that build's
                // .224, not the installed .109.
                Assert.Equal("120.0.6099.224", program.Detected());
                Assert.Equal("120.0.6099.109", program.Text("TextBox1"));
                Assert.True(program.Ui(w => w.Controls["BtnUpdate"].Enabled));

                // The servers lack the build 121.0.6100, so the major's newest driver is taken.
                InstallChrome("121.0.6100.5");
                // Refresh must read the registry again; without that the window would still show
                // the 120 result.
                program.Click("BtnRefresh");

                // Build 6100 is absent, so the result falls back to major 121's newest driver,
                // 6167.184.
                Assert.Equal("121.0.6167.184", program.Detected());
                Assert.Equal("121.0.6100.5", program.Text("TextBox1"));
            }
        }

        [Fact]
        public void Detect_OlderMajorsAskTheLegacyServer()
        {
            if (RunningProgram.RanInItsOwnProcess(this, nameof(Detect_OlderMajorsAskTheLegacyServer)))
                return;

            // Only the legacy server lists 114 drivers.
            InstallChrome("114.0.5735.45");

            using (RunningProgram program = new RunningProgram())
                Assert.Equal("114.0.5735.90", program.Detected());
        }

        /// <summary>
        /// 120.0 has too few parts to name a build, and major 130 is matched by no driver; both
        /// must end in the same Detection Error.
        /// </summary>
        [Theory]
        [InlineData("120.0")]
        [InlineData("130.0.6723.58")]
        public void Detect_MalformedVersionOrUnknownMajorGivesDetectionError(string chrome)
        {
            if (RunningProgram.RanInItsOwnProcess(this, nameof(Detect_MalformedVersionOrUnknownMajorGivesDetectionError), chrome))
                return;

            InstallChrome(chrome);

            using (RunningProgram program = new RunningProgram())
            {
                Form error = program.Dialog("Detection Error");

                Assert.Equal("Driver Not Found", program.Text("TextBox2"));
                Assert.Equal(chrome, program.Text("TextBox1"));
                // Update stays disabled after a failed detection, so no download can start without
                // a driver version.
                Assert.False(program.Ui(w => w.Controls["BtnUpdate"].Enabled));

                program.CloseDialog(error);
            }
        }

        // Update, Open folder and Cancel

        private static Form UpdateToCompletion(RunningProgram program)
        {
            // Assumes 120.0.6099.109 was recorded; checking for .224 confirms detection finished
            // before Update is pressed.
            Assert.Equal("120.0.6099.224", program.Detected());

            program.Click("BtnUpdate");

            return program.Dialog("Update Completed");
        }

        [Fact]
        public void Update_StopsRunningDriversAndReplacesTheDriverInTheProgramFolder()
        {
            if (RunningProgram.RanInItsOwnProcess(this, nameof(Update_StopsRunningDriversAndReplacesTheDriverInTheProgramFolder)))
                return;

            InstallChrome("120.0.6099.109");

            // A process named chromedriver: a copy of sleep under that name.
            string runningDriver = Path.Combine(Path.GetTempPath(), "chromedriver");
            // The copy's file name gives the sleeping process the name chromedriver, which the
            // update is expected to stop.
            File.Copy("/bin/sleep", runningDriver, true);

            using (Process running = Process.Start(runningDriver, "60"))
            using (RunningProgram program = new RunningProgram())
            {
                Form completed = UpdateToCompletion(program);

                // The sleep was asked to last 60 seconds, so exiting within 5 shows the update
                // ended it.
                Assert.True(running.WaitForExit(5000));
                // The downloaded driver begins with its name and version on one line, so this
                // proves the .224 build was written.
                Assert.StartsWith("chromedriver 120.0.6099.224\n", File.ReadAllText(DriverInProgramFolder));
                Assert.Equal("100%", program.Text("LblPercentage"));

                program.CloseDialog(completed, "Close");
            }
        }

        [Fact]
        public void Update_WhoseDownloadTimesOutShowsUpdateError()
        {
            // HttpClient's timeout in the program is ten minutes, which pass there in one.
            if (RunningProgram.RanInItsOwnProcessWithAFastClock(this, nameof(Update_WhoseDownloadTimesOutShowsUpdateError)))
                return;

            // The servers never answer the download of this driver.
            InstallChrome("122.0.6261.94");

            using (RunningProgram program = new RunningProgram())
            {
                // Build 122.0.6261 is known, so the detected driver equals the installed version
                // exactly.
                Assert.Equal("122.0.6261.94", program.Detected());

                program.Click("BtnUpdate");

                // Waits eleven minutes, one past the ten-minute client timeout.
                Form error = program.Dialog("Update Error", 11 * 60);

                // No bytes ever arrive, so the progress label never leaves 0%.
                Assert.Equal("0%", program.Text("LblPercentage"));

                program.CloseDialog(error);
            }
        }

        [Fact]
        public void OpenFolder_StartsExplorerOnTheProgramFolder()
        {
            if (RunningProgram.RanInItsOwnProcess(this, nameof(OpenFolder_StartsExplorerOnTheProgramFolder)))
                return;

            InstallChrome("120.0.6099.109");

            string explorerLog = Path.GetTempFileName();
            // Set before the program starts so the process it launches for the folder inherits the
            // log path.
            Environment.SetEnvironmentVariable("EXPLORER_LOG", explorerLog);

            using (RunningProgram program = new RunningProgram())
            {
                program.CloseDialog(UpdateToCompletion(program), "OK Open Folder");

                // Polls, because the folder is opened after the dialog closes and nothing here
                // waits on that launch.
                RunningProgram.WaitFor("the Explorer stand-in", () =>
                    File.ReadAllText(explorerLog).Contains("chromedriver.exe"));

                // The first logged line must name the program folder itself.
                Assert.StartsWith("Explorer opens: " + Application.StartupPath + "\n", File.ReadAllText(explorerLog));
                // No Error dialog is open, so opening the folder raised nothing.
                Assert.Null(program.OpenDialog("Error"));
            }

            File.Delete(explorerLog);
        }

        [Fact]
        public void Cancel_StopsTheRunningUpdateAndEndsTheProgram()
        {
            if (RunningProgram.RanInItsOwnProcess(this, nameof(Cancel_StopsTheRunningUpdateAndEndsTheProgram)))
                return;

            InstallChrome("120.0.6099.109");
            // Known content that a finished update would overwrite, so it shows Cancel stopped the
            // update before the write.
            File.WriteAllText(DriverInProgramFolder, "the driver before");

            // Not in a using block: Cancel ends the program, and the test checks for that exit
            // instead.
            RunningProgram program = new RunningProgram();

            Assert.Equal("120.0.6099.224", program.Detected());

            // Update runs up to its download; Cancel comes while it waits there.
            program.Click("BtnUpdate", "BtnCancel");

            // Allows thirty seconds for the process to end after Cancel.
            Assert.True(program.Exited(TimeSpan.FromSeconds(30)));
            Assert.Equal("the driver before", File.ReadAllText(DriverInProgramFolder));
        }

        [Fact]
        public void ExtractChromeDriver_FindsTheDriverAtAnyDepthAndFailsWithoutIt()
        {
            // Reflection reaches the non-public instance method so extraction is tested without
            // the window or the network.
            MethodInfo extract =
                typeof(VelbeBex).GetMethod("ExtractChromeDriver", BindingFlags.NonPublic | BindingFlags.Instance);
            // A fresh GUID-named folder keeps runs apart; the finally below removes it.
            string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;

            // Builds a zip holding one entry with the six ASCII bytes "driver" and runs the
            // extractor on it; the zip is deleted whatever the outcome, since Create mode cannot
            // open a file that already exists and the next call reuses the path.
            Func<string, string> extractFromArchiveHolding = entry =>
            {
                string zip = Path.Combine(folder, "driver.zip");

                using (ZipArchive archive = ZipFile.Open(zip, ZipArchiveMode.Create))
                using (Stream stream = archive.CreateEntry(entry).Open())
                    stream.Write(Encoding.ASCII.GetBytes("driver"), 0, 6);

                try
                {
                    return (string)extract.Invoke(new VelbeBex(), new object[] { zip, folder });
                }
                finally
                {
                    File.Delete(zip);
                }
            };

            try
            {
                // The entry sits two folders deep and in upper case, yet the result must be
                // chromedriver.exe directly in the target folder.
                string driver = extractFromArchiveHolding("chromedriver-win64/nested/CHROMEDRIVER.EXE");

                Assert.Equal(Path.Combine(folder, "chromedriver.exe"), driver);
                Assert.Equal("driver", File.ReadAllText(driver));

                // Invoke wraps the extractor's exception, so its message is read from
                // InnerException.
                TargetInvocationException missing = Assert.Throws<TargetInvocationException>(() =>
                    extractFromArchiveHolding("chromedriver-win64/LICENSE.chromedriver"));

                Assert.Equal("chromedriver.exe was not found inside ZIP.", missing.InnerException.Message);
            }
            finally
            {
                // The recursive delete also removes the extracted driver inside the folder.
                Directory.Delete(folder, true);
            }
        }
    }
}
