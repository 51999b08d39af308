using System.IO.Ports;
using System.Linq;
using System.Threading.Tasks;
using BostonDevice;
using OBDAVIO;
using ST200ANUpdater;
using Xunit;

namespace BostonXUpdater.Tests
{
    /// <summary>BostonProtocol's public calls on a serial port, against the instrument stand-in or
    /// against replies that the test writes itself.</summary>
    public class ProtocolTests
    {
        private static SerialPort OpenPort()
        {
            // Ui.Link is the path where the pseudo-terminal is linked. The one-second timeouts
            // bound every read and write, so a missing reply fails the test instead of hanging it.
            SerialPort port = new SerialPort(Ui.Link, 115200) { ReadTimeout = 1000, WriteTimeout = 1000 };
            port.Open();
            return port;
        }

        [Fact]
        public void PublicCallsWorkAgainstTheInstrument()
        {
            using (Device device = new Device(Ui.Link, Device.Bootloader))
            using (SerialPort port = OpenPort())
            {
                BostonProtocol protocol = new BostonProtocol();
                int good = 0;
                protocol.GoodComEvent += (sender, address) => good++;
                Assert.Equal(0, protocol.SetMatricola(port, 99, "4242", "BX300"));
                BostonInfo info = new BostonInfo();
                Assert.Equal(0, protocol.AskRelease(port, 99, info));
                Assert.Equal(new object[] { 2, 7, "4242", "BX300" }, new object[] { info.Version, info.Release, info.Matricola, info.Modello });
                byte[] data = { 1, 2, 3, 4, 5 };
                // Offset 1, count 3: bytes 2, 3 and 4 of data go to 0x30000.
                Assert.Equal(0, protocol.DGWriteFlash(port, 99, 0x30000, data, 1, 3));
                Assert.Equal(new byte[] { 2, 3, 4 }, device.Flash.Skip(0x30000).Take(3));
                Assert.Equal(0, protocol.DGWriteBlockBuffer(port, 99, 0x100, data, 0, 5));
                // The block sits at 0x100 in the page buffer, so writing the page at 0x40000 puts
                // it at 0x40100.
                Assert.Equal(0, protocol.DGWriteFlashPage(port, 99, 0x40000));
                Assert.Equal(data, device.Flash.Skip(0x40100).Take(5));
                Assert.Equal(0, protocol.DGSetProgramMode(port, 99, BostonProtocol.DG_MODE_APPLICATION));
                Assert.Equal(Device.Application, device.Mode);
                // One good exchange for each of the six calls above.
                Assert.Equal(6, good);
            }
        }

        /// <summary>
        /// The replies are a check byte of 0x00 where 0^2^0^0x34^0x50 gives 0x66, a well-formed NAK
        /// 0x15 with check 1^0x15 = 0x14, a well-formed frame from address 5 with check 0x63, and
        /// no reply at all.
        /// </summary>
        [Theory]
        [InlineData(new byte[] { 0xFF, 0, 2, 0, 0x34, 0x50, 0x00 }, -9)]
        [InlineData(new byte[] { 0xFF, 0, 1, 0, 0x15, 0x14 }, -10)]
        [InlineData(new byte[] { 0xFF, 5, 2, 0, 0x34, 0x50, 0x63 }, -12)]
        [InlineData(new byte[0], -3)]
        public async Task SelectingReportsFrameErrors(byte[] reply, int error)
        {
            using (Pty pty = new Pty(Ui.Link))
            using (SerialPort port = OpenPort())
            {
                BostonProtocol protocol = new BostonProtocol();
                int bad = 0;
                protocol.BadComEvent += (sender, address) => bad++;
                // Selecting waits for a reply, so it runs on another thread while this one
                // answers.
                Task<int> call = Task.Run(() =>
                {
                    byte[] buf = new byte[30];
                    buf[0] = BostonProtocol.DG_RUN_MODE;
                    int len = 1;
                    return protocol.Selecting(port, 99, buf, ref len, 29);
                });
                // The request: 0xFF, address 99, length 1, the command, its check.
                Assert.Equal(new[] { 0xFF, 99, 1, 0, 0x34, 99 ^ 1 ^ 0x34 }, Enumerable.Range(0, 6).Select(i => pty.ReadByte(1000)));
                pty.Write(reply);
                Assert.Equal(error, await call);
                // Every failure, the timeout included, raises BadComEvent exactly once.
                Assert.Equal(1, bad);
            }
        }
    }
}
