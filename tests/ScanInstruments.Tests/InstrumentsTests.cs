/*
 * Drives Instruments through its public jobs as the host would, checking the bytes the console
 * receives and the messages that reach the pipe. Each test starts console 6 (RS800) or 4 (RS400)
 * either on port 7, where a ConsolePort listens, or on port 8, where none does. Every test then
 * loads the same three-patch scan. Expected frames are written as dash-separated hex, and a second
 * class checks Config and LogFiles directly.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using InstrumentProtocols;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ScanInstruments.Tests
{
    /// <summary>
    /// Each job of Instruments, called as the host calls it: a named pipe for the messages, a socat pair for the console.
    /// The bytes are those of ../shared/protocol.md.
    /// </summary>
    public sealed class InstrumentsTests : IDisposable
    {
        // ISO_T | D50 | O_2 = 0x12, 23 zones, patch size 6.5 mm = 65 tenths
        private const string ScanFrameL2R = "02-53-05-12-00-17-00-41-00-C4";
        // patch 301, key 1, densities 1.45 0.02 0 0.1, LAB 55.5 -37.02 -50.1
        private const string Patch301 = "01-2D-01-00-91-00-02-00-00-00-0A-15-AE-F1-8A-EC-6E";
        // the paper: number and key 0, density 0.07, LAB 95.1 -0.5 2.3, remission from 80
        private const string Paper = "00-00-00-00-07-00-00-00-00-00-00-25-26-FF-CE-00-E6-1F-40";

        /// <summary>
        /// FirstPatch 2 at 6.5 mm puts two paper frames ahead of the three patches; PaperRemission
        /// starts at 80, so the paper's first remission bytes are 1F 40 (8000).
        /// </summary>
        private static readonly string Scan = "{\"Side\":\"Front\",\"Timestamp\":\"2026-12-11\",\"Error\":\"\",\"PressKeys\":23,"
            + "\"DensityFilter\":\"ISO_T\",\"Illuminant\":\"D50\",\"Observer\":\"O2\",\"FirstPatch\":2,\"InstrumentName\":\"test\","
            + "\"Inks\":[\"Cyan\",\"Magenta\"],\"PaperDensity\":0.07,\"PaperLAB\":{\"L\":95.1,\"a\":-0.5,\"b\":2.3},\"PaperRemission\":" + Values(80)
            + ",\"Patches\":[" + PatchJson(301, 1, "1.45,\"M\":0.02,\"Y\":0,\"K\":0.1") + "," + PatchJson(302, 2, "0.1,\"M\":1.4,\"Y\":0,\"K\":0")
            + "," + PatchJson(303, 3, "0,\"M\":0,\"Y\":0.9,\"K\":0") + "]}";

        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own pipe and
        /// Instruments, released in Dispose.
        /// </summary>
        private readonly HostPipe host = new HostPipe();
        private readonly Instruments instruments = new Instruments();

        // Keeps the tests out of the user's documents folder: with no HOME/Documents, the Personal folder is the working directory
        static InstrumentsTests()
        {
            Environment.SetEnvironmentVariable("HOME", Path.Combine(Path.GetTempPath(), "scaninstruments-tests"));
        }

        private static string Values(double _start)
        {
            // Thirty-one values, _start to _start + 30, in invariant culture so the JSON always
            // uses a dot; the count matches the remission values a frame holds.
            return "[" + string.Join(",", Enumerable.Range(0, 31).Select(i => (_start + i).ToString(CultureInfo.InvariantCulture))) + "]";
        }

        private static string PatchJson(int _number, int _key, string _cmyk)
        {
            // All patches share LAB, remission and XYZ; only number, key and CMYK differ, and
            // _cmyk supplies the rest of the CMYK object after its C key.
            return "{\"Number\":" + _number + ",\"PatchType\":\"Solid\",\"Position\":\"12.5\",\"Key\":" + _key + ",\"SeparationCMYK\":\"100 0 0 0\","
                + "\"InkName\":\"Cyan\",\"CMYK\":{\"C\":" + _cmyk + "},\"IsValid\":\"true\",\"LAB\":{\"L\":55.5,\"a\":-37.02,\"b\":-50.1},"
                + "\"LCH\":{\"L\":55.5,\"C\":62.3,\"h\":233.5},\"Remission\":" + Values(1) + ",\"RemissionDensi\":" + Values(40)
                + ",\"TargetLAB\":{\"L\":55,\"a\":-37,\"b\":-50},\"TargetDensity\":1.4,\"XYZ\":{\"X\":20.1,\"Y\":23.4,\"Z\":50.2}}";
        }

        private static string Hex(byte[] _frame, int _start, int _count)
        {
            return BitConverter.ToString(_frame, _start, _count);
        }

        private static int Number(byte[] _frame)
        {
            // Bytes 3 and 4 carry the patch number, high byte first, as the protocol frames it.
            return _frame[3] * 256 + _frame[4];
        }

        private void Start(int _console, int _port)
        {
            // StartConnection returns 0 even on port 8, where nothing listens; that failure
            // arrives on the pipe instead.
            Assert.Equal(0, instruments.StartConnection(_console, _port, host.Name));
            instruments.SetNewScan(Scan, 6.5);
        }

        // Sends the scan, which hands it over to the protocol, and takes its six frames off the console
        private void HandOverScan(ConsolePort _console)
        {
            instruments.SendScan2Machine(0);
            // Six frames: init, two paper frames for FirstPatch 2, and the three patches.
            for (int i = 0; i < 6; i++)
            {
                _console.ReadFrame();
            }
        }

        public void Dispose()
        {
            instruments.CloseCurrentConnection();
            host.Dispose();
        }

        [Fact]
        public void GetConsolesListNamesEachConsoleWithItsNumber()
        {
            string list = instruments.GetConsolesList();

            // Entries pair a number and a name with #, and are separated by ##.
            Assert.StartsWith("0#NONE##", list);
            Assert.Contains("##4#RS400##", list);
            Assert.Contains("##6#RS800##", list);
        }

        /// <summary>
        /// Console 6 sends 79 data bytes a reading (densities, LAB, remission); console 4 sends
        /// only 11 (number, key, densities).
        /// </summary>
        [Theory]
        [InlineData(6, 79)]
        [InlineData(4, 11)]
        public void SendScan2MachineSendsTheWhiteThenThePatchesWithProgress(int _console, int _readingSize)
        {
            using (ConsolePort console = new ConsolePort(7))
            {
                Start(_console, 7);
                instruments.SendScan2Machine(0);

                Assert.Equal(ScanFrameL2R, BitConverter.ToString(console.ReadFrame()));
                for (int i = 0; i < 2; i++)
                {
                    byte[] paper = console.ReadFrame();
                    Assert.Equal(_readingSize, paper[2]);
                    // Only the first 11 data bytes (32 hex characters), the part both consoles
                    // send, are compared.
                    Assert.Equal(Paper.Substring(0, 32), Hex(paper, 3, 11));
                }
                byte[] first = console.ReadFrame();
                Assert.Equal(0x44, first[1]);
                Assert.Equal(_readingSize, first[2]);
                Assert.Equal(Patch301.Substring(0, 32), Hex(first, 3, 11));
                Assert.Equal(302, Number(console.ReadFrame()));
                Assert.Equal(303, Number(console.ReadFrame()));
                // colorbar is 3 × 6.5 = 19.5 rounded to 20; white equals FirstPatch.
                Assert.NotNull(host.WaitFor("{\"type\": \"scan\", \"patches\":3, \"colorbar\": 20, \"white\": 2}"));
                // The last progress position is 2, the index of the third patch.
                Assert.NotNull(host.WaitFor("{\"type\": \"patch\", \"pos\": 2}"));
            }
        }

        [Fact]
        public void SendScan2MachineRightToLeftSendsThePatchesInReverse()
        {
            using (ConsolePort console = new ConsolePort(7))
            {
                Start(6, 7);
                instruments.SendScan2Machine(1);

                // Direction byte 01 instead of 00, so the checksum is one higher, C5.
                Assert.Equal("02-53-05-12-01-17-00-41-00-C5", BitConverter.ToString(console.ReadFrame()));
                console.ReadFrame();
                console.ReadFrame();
                Assert.Equal(303, Number(console.ReadFrame()));
                Assert.Equal(302, Number(console.ReadFrame()));
                Assert.Equal(301, Number(console.ReadFrame()));
            }
        }

        [Fact]
        public void SendSinglePatchSendsThatPatchAndRefusesAnIndexOutsideTheScan()
        {
            using (ConsolePort console = new ConsolePort(7))
            {
                Start(6, 7);
                HandOverScan(console);

                instruments.SendSinglePatch(0);
                // Command 0x50 is three below 0x53, so the checksum drops from C4 to C1.
                Assert.Equal("02-50-05-12-00-17-00-41-00-C1", BitConverter.ToString(console.ReadFrame()));
                byte[] patch = console.ReadFrame();
                // Seventeen bytes hold number, key, four densities and LAB; 0F A0 is then the
                // first densitometric remission, 40 × 100 = 4000.
                Assert.Equal(Patch301, Hex(patch, 3, 17));
                Assert.Equal("0F-A0", Hex(patch, 20, 2));

                // Index 3 is one past the three patches, so code 12 reaches the pipe and no frame
                // goes out.
                instruments.SendSinglePatch(3);
                Assert.NotNull(host.WaitFor("\"code\":12"));
                Assert.Null(console.ReadFrame(500));
            }
        }

        [Fact]
        public void SendPaperWhiteSendsThePaperAndNeedsAScanFirst()
        {
            using (ConsolePort console = new ConsolePort(7))
            {
                Start(6, 7);
                // After SetNewScan alone the protocol still has no scan, so this is refused with
                // code 12.
                instruments.SendPaperWhite();
                Assert.NotNull(host.WaitFor("\"code\":12"));
                Assert.Null(console.ReadFrame(500));

                HandOverScan(console);
                instruments.SendPaperWhite();
                // 0x57 is four above 0x53, giving checksum C8; the paper frame then carries all 19
                // data bytes, ending with 1F 40 = 80 × 100.
                Assert.Equal("02-57-05-12-00-17-00-41-00-C8", BitConverter.ToString(console.ReadFrame()));
                Assert.Equal(Paper, Hex(console.ReadFrame(), 3, 19));
            }
        }

        [Fact]
        public void AnswersOfTheConsoleReachThePipeOnlyAsNak()
        {
            using (ConsolePort console = new ConsolePort(7))
            {
                Start(6, 7);
                // ACK goes first and NAK second, so the first coded message being the NAK shows
                // the ACK produced none.
                console.Answer(0x06);
                console.Answer(0x15);

                Assert.Contains("\"code\":13, \"msg\": \"NAK from console\"", host.WaitFor("\"code\":"));
            }
        }

        [Fact]
        public void CloseCurrentConnectionStopsTheSends()
        {
            using (ConsolePort console = new ConsolePort(7))
            {
                Start(6, 7);
                Assert.True(instruments.CloseCurrentConnection());

                instruments.SendScan2Machine(0);
                Assert.Null(console.ReadFrame(500));
            }
        }

        [Fact]
        public void APortThatIsNotThereIsReportedAtStartAndAtEachWrite()
        {
            // Port 8 has no ConsolePort, so opening COM8 fails and code 11 arrives.
            Start(6, 8);
            JsonElement notOpen = JsonDocument.Parse(host.WaitFor("\"code\":")).RootElement;
            Assert.True(notOpen.GetProperty("error").GetBoolean());
            Assert.Equal(11, notOpen.GetProperty("code").GetInt32());
            Assert.StartsWith("Port not open: ", notOpen.GetProperty("msg").GetString());

            // Paper-white before any scan is refused with code 12 without writing;
            // SendScan2Machine then fails at the write.
            instruments.SendPaperWhite();
            instruments.SendScan2Machine(0);
            Assert.Contains("\"code\":12", host.WaitFor("\"code\":"));
            JsonElement writeFailed = JsonDocument.Parse(host.WaitFor("\"code\":")).RootElement;
            Assert.True(writeFailed.GetProperty("error").GetBoolean());
            Assert.StartsWith("Write failed: ", writeFailed.GetProperty("msg").GetString());
        }

        [Fact]
        public void SetNewScanReportsBrokenJson()
        {
            Start(6, 8);
            // Cut-off JSON; the failure comes back on the pipe as an error newscan line, not as an
            // exception.
            instruments.SetNewScan("{\"Side\": ", 6.5);

            Assert.NotNull(host.WaitFor("error newscan: "));
        }

        [Fact]
        public void DemoModeWritesTheFramesIntoDemoFile()
        {
            // Created and emptied before the connection starts, so the frames of this test alone
            // are written into it.
            string demo = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "DI", "Demo.tmp");
            Directory.CreateDirectory(Path.GetDirectoryName(demo));
            File.WriteAllText(demo, string.Empty);
            try
            {
                Start(6, 8);
                instruments.SendScan2Machine(0);

                string[] lines = File.ReadAllLines(demo);
                // A new scan line, then one hex line a frame: init, two paper frames, three
                // patches, 7 lines. lines[4] is patch 301 with length byte 4F = 79.
                Assert.Equal(new[] { "new scan", ScanFrameL2R }, lines.Take(2));
                Assert.Equal(7, lines.Length);
                Assert.StartsWith("02-44-4F-" + Patch301, lines[4]);
                // No coded message within 500 ms: with the demo file in place, the missing port 8
                // raises no error.
                Assert.Null(host.WaitFor("\"code\":", 500));
            }
            finally
            {
                // Removed even when an assertion fails, so the file does not carry over into later
                // tests.
                File.Delete(demo);
            }
        }
    }

    /// <summary>
    /// The settings and the log folder, which no job of Instruments reaches yet.
    /// </summary>
    public sealed class ConfigAndLogFilesTests
    {
        [Fact]
        public void ConfigFindsASettingWhateverTheCaseOfItsName()
        {
            string file = Path.Combine(Path.GetTempPath(), "scaninstruments-tests.cfg");
            File.WriteAllText(file, "[GENERAL]\r\nSerial=COM3\r\nLogActive=1\r\n");
            // An ini-style file with a GENERAL section and CRLF line ends; Serial is read from it.
            Config.LoadFile(file);
            Assert.Equal("COM3", Config.Serial);

            Config.InstrumentName = "RS400";
            // GetSetting returns the value set through the property, not the default given as its
            // third argument.
            Assert.Equal("RS400", Config.GetSetting("GENERAL", "InstrumentName", "RS800"));
        }

        [Fact]
        public void DeleteAllLogsKeepsAFileWhoseNameIsNoDate()
        {
            string folder = Directory.CreateTempSubdirectory("scaninstruments-logs").FullName;
            File.WriteAllText(Path.Combine(folder, "20200101_log.html"), string.Empty);
            File.WriteAllText(Path.Combine(folder, "settings.cfg"), string.Empty);
            LogFiles.LogPath = folder;
            // The file whose name starts with a date is deleted; settings.cfg, with no date in its
            // name, stays.
            LogFiles.DeleteAllLogs(10);

            Assert.Equal(new[] { "settings.cfg" }, Directory.GetFiles(folder).Select(Path.GetFileName));
        }
    }
}
