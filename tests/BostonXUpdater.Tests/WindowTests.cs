using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using BostonDevice;
using BostonXUpdater.Properties;
using OBDAVIO;
using ST200Updater;
using Xunit;

namespace BostonXUpdater.Tests
{
    /// <summary>The window's jobs, clicked as a user does, against the instrument stand-in.</summary>
    public class WindowTests
    {
        // Linear base 0x0001 puts the first record at 0x10000, segment base 0x2000 the second at 0x20010.
        private static readonly string[] Firmware = {
            ":020000040001F9", ":10000000000102030405060708090A0B0C0D0E0F78",
            ":020000022000DC", ":08001000AAAAAAAAAAAAAAAA98", ":00000001FF" };

        [Fact]
        public void StartsInNormalMode()
        {
            using (FrmMain form = Ui.Open())
            {
                // The title carries the assembly version in three parts, as "V1.2.3".
                Assert.Equal("Boston X Updater - V" + typeof(FrmMain).Assembly.GetName().Version.ToString(3), form.Text);
                Assert.True(form.BtnLoadFile.Visible && form.LblNomeFile.Visible && form.BtnStartUpdate.Visible
                    && form.BtnSetTime.Visible && Ui.Get<Button>(form, "BtnDisplay").Visible);
                // The serial, model and bootloader-restart controls show only in factory mode.
                Assert.False(form.BtnMatricola.Visible || form.BtnRestartInBoot.Visible || Ui.Get<TextBox>(form, "TxtModello").Visible);
                Assert.Equal("Ready", form.StatoLabel.Text);
            }
        }

        [Fact]
        public void StartsInFactoryModeWithTheSavedModel()
        {
            // Saving, then blanking and reloading, proves the window reads the stored setting and
            // not the in-memory value. The saved value outlives this test.
            Settings.Default.Modello = "BX-F1";
            Settings.Default.Save();
            Settings.Default.Modello = "";
            Settings.Default.Reload();
            using (FrmMain form = Ui.Open(factory: true))
            {
                Assert.True(form.BtnMatricola.Visible && form.BtnRestartInBoot.Visible && Ui.Get<TextBox>(form, "TxtMatricola").Visible);
                Assert.Equal("BX-F1", Ui.Get<TextBox>(form, "TxtModello").Text);
            }
        }

        [Fact]
        public void LoadFileFillsTheImageAndItsCrc()
        {
            string file = Ui.HexFile(Firmware);
            using (FrmMain form = Ui.Open())
            {
                // Loading a good file is expected to show no message.
                Assert.Empty(Ui.Click(form, "BtnLoadFile", file));
                Assert.Equal(file, form.LblNomeFile.Text);
            }
            // Flash that the file leaves untouched reads 0xFF, as erased flash does.
            byte[] expected = Enumerable.Repeat((byte)0xFF, BostonProtocol.FLASHSIZE).ToArray();
            for (int i = 0; i < 16; i++)
                expected[0x10000 + i] = (byte)i;
            for (int i = 0; i < 8; i++)
                expected[0x20010 + i] = 0xAA;
            // CRC 0x09C5, low byte first, at the end of each of the last three 256-byte blocks.
            foreach (int end in new[] { 0x1FFDFE, 0x1FFEFE, 0x1FFFFE })
            {
                expected[end] = 0xC5;
                expected[end + 1] = 0x09;
            }
            // The whole buffer is compared, so any stray byte outside the two records fails the
            // test.
            Assert.True(expected.SequenceEqual(BostonProtocol.FlashBuffer));
        }

        [Theory]
        [InlineData("10000000000102030405060708090A0B0C0D0E0F78", "Bad file format !")]
        [InlineData(":10000000000102030405060708090A0B0C0D0E0F77", "Bad checksum at line 2")]
        [InlineData(":00000006FA", "Unrecognized record type !!!")]
        [InlineData("", "Bad file format !")]
        public void LoadFileRefusesABadFile(string line, string message)
        {
            using (FrmMain form = Ui.Open())
            {
                form.LblNomeFile.Text = "old.hex";
                Assert.Equal(new[] { message }, Ui.Click(form, "BtnLoadFile", Ui.HexFile(":020000040001F9", line, ":00000001FF")));
                // A refused file leaves the earlier name on show.
                Assert.Equal("old.hex", form.LblNomeFile.Text);
            }
        }

        [Fact]
        public void LoadFileRefusesAMissingFileOrOneWithoutEndRecord()
        {
            // ReadHexFile gives 0 on both failures. A file with no end record counts as a bad
            // format.
            Assert.Equal(new[] { "File '/none.hex' not found" }, Ui.Run(() => Assert.Equal(0, BostonProtocol.ReadHexFile("/none.hex"))));
            string file = Ui.HexFile(":020000040001F9");
            Assert.Equal(new[] { "Bad file format !" }, Ui.Run(() => Assert.Equal(0, BostonProtocol.ReadHexFile(file))));
        }

        [Fact]
        public void StartUpdateWritesTheImageToTheInstrument()
        {
            using (Device device = new Device(Ui.Link, Device.Bootloader))
            using (FrmMain form = Ui.Open())
            {
                Ui.Click(form, "BtnLoadFile", Ui.HexFile(Firmware));
                // The worker must leave the window's controls to the window's thread.
                Control.CheckForIllegalCrossThreadCalls = true;
                // A successful update is expected to show no message.
                Assert.Empty(Ui.Click(form, "BtnStartUpdate"));
                Assert.True(BostonProtocol.FlashBuffer.Skip(0x10000).SequenceEqual(device.Flash.Skip(0x10000)));
                // The reset found the image's CRC right and started the application.
                Assert.Equal(Device.Application, device.Mode);
                // The status returns to "Ready" once the job is over.
                Assert.Equal("Ready", form.StatoLabel.Text);
            }
        }

        [Fact]
        public void StartUpdateRefusesWithoutFileDeviceOrProgrammingMode()
        {
            using (FrmMain form = Ui.Open())
            {
                // The checks come in order: file, then device, then programming mode.
                Assert.Equal(new[] { "No file loaded" }, Ui.Click(form, "BtnStartUpdate"));
                Ui.Click(form, "BtnLoadFile", Ui.HexFile(Firmware));
                Assert.Equal(new[] { "No device found" }, Ui.Click(form, "BtnStartUpdate"));
                using (Device device = new Device(Ui.Link, Device.Application))
                {
                    Assert.Equal(new[] { "Please set instrument in programming mode." }, Ui.Click(form, "BtnStartUpdate"));
                    // The refusal left the flash fully erased.
                    Assert.True(device.Flash.All(b => b == 0xFF));
                }
            }
        }

        [Fact]
        public void SetSerialStoresSerialAndModel()
        {
            using (Device device = new Device(Ui.Link, Device.Application))
            using (FrmMain form = Ui.Open(factory: true))
            {
                // Only digits pass as a serial; "12A45" is refused in the next test.
                Ui.Get<TextBox>(form, "TxtMatricola").Text = "12345";
                Ui.Get<TextBox>(form, "TxtModello").Text = "BX200";
                Assert.Equal(new[] { "Serial number written successfully!" }, Ui.Click(form, "BtnMatricola"));
                Assert.Equal(new[] { "12345", "BX200" }, new[] { device.Serial, device.Model });
                // Reload reads the stored settings, so the model must have been saved and not only
                // set.
                Settings.Default.Reload();
                Assert.Equal("BX200", Settings.Default.Modello);
            }
        }

        [Fact]
        public void SetSerialChecksSerialAndModel()
        {
            using (Device device = new Device(Ui.Link, Device.Application))
            using (FrmMain form = Ui.Open(factory: true))
            {
                Ui.Get<TextBox>(form, "TxtMatricola").Text = "12A45";
                Ui.Get<TextBox>(form, "TxtModello").Text = "BX200";
                Assert.Equal(new[] { "Invalid serial number!" }, Ui.Click(form, "BtnMatricola"));
                Ui.Get<TextBox>(form, "TxtMatricola").Text = "12345";
                Ui.Get<TextBox>(form, "TxtModello").Text = "";
                Assert.Equal(new[] { "Model cannot be empty!" }, Ui.Click(form, "BtnMatricola"));
                // Neither refusal reached the instrument.
                Assert.Equal("", device.Serial);
            }
        }

        [Fact]
        public void SetTimeSetsTheInstrumentClock()
        {
            using (Device device = new Device(Ui.Link, Device.Application))
            using (FrmMain form = Ui.Open())
            {
                // The clock starts 400 days off. The three-second window leaves room for the
                // exchange and for a time sent in whole seconds.
                device.ClockOffset = TimeSpan.FromDays(-400);
                Assert.Equal(new[] { "Actual time successfully set!" }, Ui.Click(form, "BtnSetTime"));
                Assert.InRange((device.Clock - DateTime.Now).TotalSeconds, -3, 3);
            }
        }

        [Fact]
        public void ScreenCaptureShowsTheInstrumentScreen()
        {
            using (Device device = new Device(Ui.Link, Device.Application))
            using (FrmMain form = Ui.Open())
            {
                device.Serial = "777";
                // The clipboard is cleared first, so ContainsImage shows that the capture copied
                // the picture.
                Clipboard.Clear();
                Assert.Empty(Ui.Click(form, "BtnDisplay"));
                // The picture as the window shows it, as far as the label's height reaches.
                Label screenLabel = Ui.Get<Label>(form, "LblScreen");
                Bitmap picture = new Bitmap(240, 320);
                using (Graphics g = Graphics.FromImage(picture))
                    g.CopyFromScreen(screenLabel.PointToScreen(Point.Empty), Point.Empty, picture.Size);
                Assert.True(Clipboard.ContainsImage());
                // Only rows inside the label are compared. The instrument sends 5-6-5 bit colour,
                // so both sides drop the bits it loses; red 0xFF, for example, becomes 31.
                for (int x = 0; x < 240; x++)
                    for (int y = 0; y < screenLabel.ClientSize.Height; y++)
                    {
                        Color shown = picture.GetPixel(x, y), screen = device.Screen.GetPixel(x, y);
                        Assert.Equal(new[] { screen.R >> 3, screen.G >> 2, screen.B >> 3 }, new[] { shown.R >> 3, shown.G >> 2, shown.B >> 3 });
                    }
                device.Mode = Device.Bootloader;
                // Screen capture is refused while the instrument is in bootloader mode.
                Assert.Equal(new[] { "Function available only in application mode." }, Ui.Click(form, "BtnDisplay"));
            }
        }

        [Fact]
        public void BootLoaderRestartsTheInstrumentInItsBootloader()
        {
            using (Device device = new Device(Ui.Link, Device.Application))
            using (FrmMain form = Ui.Open(factory: true))
            {
                Assert.Equal(new[] { "Reboot successfully sent!" }, Ui.Click(form, "BtnRestartInBoot"));
                Assert.Equal(Device.Bootloader, device.Mode);
            }
        }
    }
}
