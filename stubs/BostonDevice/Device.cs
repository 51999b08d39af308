// Stand-in for the Boston instrument, a device that is not rebuilt here: it answers the updater's
// serial frames on a pseudo-terminal with state held in memory (mode, flash, page buffer, serial,
// model, clock, version and release) and draws its screen from that state.
using System;
using System.Drawing;
using System.Text;
using System.Threading;
using OBDAVIO;

namespace BostonDevice
{
    public sealed class Device : IDisposable
    {
        public const int PageSize = 0x8000;
        public const byte Bootloader = 0x50, Application = 0x41;

        public byte Mode;
        public readonly byte[] Flash = Erased(BostonProtocol.FLASHSIZE);
        public readonly byte[] PageBuffer = Erased(PageSize);
        public string Serial = "", Model = "";
        public TimeSpan ClockOffset;
        public byte Version = 2, Release = 7;
        public Bitmap Screen;

        private readonly Pty pty;
        private readonly Thread thread;
        private volatile bool stopped;

        public Device(string link, byte mode)
        {
            this.Mode = mode;
            this.pty = new Pty(link);
            this.thread = new Thread(this.Run) { IsBackground = true };
            this.thread.Start();
        }

        public DateTime Clock { get { return DateTime.Now + this.ClockOffset; } }

        private static byte[] Erased(int size)
        {
            byte[] b = new byte[size];
            for (int i = 0; i < size; i++)
                b[i] = 0xFF;
            return b;
        }

        private void Run()
        {
            while (!this.stopped)
            {
                int c = this.pty.ReadByte(200);
                if (c != 0xFF)
                    continue;
                byte[] head = new byte[3];
                if (!this.ReadBytes(head))
                    continue;
                byte[] frame = new byte[(head[1] | head[2] << 8) + 1];
                if (!this.ReadBytes(frame))
                    continue;
                byte check = (byte)(head[0] ^ head[1] ^ head[2]);
                for (int i = 0; i < frame.Length - 1; i++)
                    check ^= frame[i];
                byte[] msg = new byte[frame.Length - 1];
                Array.Copy(frame, msg, msg.Length);
                byte[] reply = { 0x15 };
                try
                {
                    if (check == frame[frame.Length - 1] && msg.Length > 0)
                        reply = this.Execute(msg);
                }
                catch (SystemException)
                {
                    Console.WriteLine("command 0x{0:X2} out of range", msg[0]);
                }
                this.Answer(reply);
            }
        }

        private bool ReadBytes(byte[] buf)
        {
            for (int i = 0; i < buf.Length; i++)
            {
                int c = this.pty.ReadByte(1000);
                if (c < 0)
                    return false;
                buf[i] = (byte)c;
            }
            return true;
        }

        private void Answer(byte[] reply)
        {
            byte[] frame = new byte[reply.Length + 5];
            frame[0] = 0xFF;
            frame[2] = (byte)reply.Length;
            frame[3] = (byte)(reply.Length >> 8);
            byte check = (byte)(frame[2] ^ frame[3]);
            for (int i = 0; i < reply.Length; i++)
                check ^= frame[i + 4] = reply[i];
            frame[frame.Length - 1] = check;
            this.pty.Write(frame);
        }

        private static uint Address(byte[] msg)
        {
            return (uint)(msg[1] | msg[2] << 8 | msg[3] << 16 | msg[4] << 24);
        }

        private static string Text(byte[] msg, int start)
        {
            return Encoding.ASCII.GetString(msg, start, 10).TrimEnd('\0');
        }

        private byte[] Execute(byte[] msg)
        {
            uint address;
            switch (msg[0])
            {
                case 0x34: // run mode
                    return new byte[] { msg[0], this.Mode };
                case 0x35: // set program mode
                    this.Mode = msg[1];
                    Console.WriteLine("mode set to '{0}'", (char)this.Mode);
                    break;
                case 0x5A: // restart in the bootloader
                    this.Mode = Bootloader;
                    Console.WriteLine("restarted in the bootloader");
                    break;
                case 0x32: // erase page
                    address = Address(msg);
                    Array.Copy(Erased(PageSize), 0, this.Flash, address, PageSize);
                    Console.WriteLine("page erased at 0x{0:X6}", address);
                    break;
                case 0x37: // write block to the page buffer
                    int offset = msg[1] | msg[2] << 8, size = msg[3] | msg[4] << 8;
                    Array.Copy(msg, 5, this.PageBuffer, offset, size);
                    Console.WriteLine("{0} bytes to the page buffer at 0x{1:X4}", size, offset);
                    break;
                case 0x38: // write the page buffer to flash
                case 0x31: // write page
                    address = Address(msg);
                    Array.Copy(this.PageBuffer, 0, this.Flash, address, PageSize);
                    Array.Copy(Erased(PageSize), this.PageBuffer, PageSize);
                    Console.WriteLine("page written at 0x{0:X6}", address);
                    break;
                case 0x33: // write flash
                    address = Address(msg);
                    Array.Copy(msg, 5, this.Flash, address, msg.Length - 5);
                    Console.WriteLine("{0} bytes written to flash at 0x{1:X6}", msg.Length - 5, address);
                    break;
                case 0x52: // reset
                    byte[] image = (byte[])this.Flash.Clone();
                    BostonProtocol.CalcolaCRCApplicazione(image);
                    ushort crc = (ushort)(image[BostonProtocol.FLASHSIZE - 2] | image[BostonProtocol.FLASHSIZE - 1] << 8);
                    ushort stored = (ushort)(this.Flash[BostonProtocol.FLASHSIZE - 2] | this.Flash[BostonProtocol.FLASHSIZE - 1] << 8);
                    if (crc == stored)
                        this.Mode = Application;
                    Console.WriteLine(crc == stored ? "reset: CRC 0x{0:X4} matches, application running"
                        : "reset: CRC 0x{0:X4} does not match 0x{1:X4}, bootloader stays", crc, stored);
                    break;
                case 0x4D: // set serial and model
                    this.Serial = Text(msg, 1);
                    this.Model = Text(msg, 11);
                    Console.WriteLine("serial {0} model {1}", this.Serial, this.Model);
                    break;
                case 0x54: // set time
                    this.ClockOffset = new DateTime(2000 + msg[6], msg[5], msg[4], msg[1], msg[2], msg[3]) - DateTime.Now;
                    Console.WriteLine("time set to {0:yyyy-MM-dd HH:mm:ss}", this.Clock);
                    break;
                case 0x56: // release
                    byte[] release = new byte[23];
                    release[0] = msg[0];
                    release[1] = this.Version;
                    release[2] = this.Release;
                    Encoding.ASCII.GetBytes(this.Serial, 0, Math.Min(10, this.Serial.Length), release, 3);
                    Encoding.ASCII.GetBytes(this.Model, 0, Math.Min(10, this.Model.Length), release, 13);
                    Console.WriteLine("release {0}.{1} sent", this.Version, this.Release);
                    return release;
                case 0x4C: // display line
                    if (msg[1] == 0)
                        this.Screen = this.Draw();
                    byte[] line = new byte[641];
                    line[0] = msg[0];
                    // Line N is column N of the 240x320 screen, pixel i its row 319 - i.
                    for (int i = 0; i < 320; i++)
                    {
                        Color c = this.Screen.GetPixel(msg[1], 319 - i);
                        int rgb = (c.R >> 3) << 11 | (c.G >> 2) << 5 | c.B >> 3;
                        line[1 + i * 2] = (byte)rgb;
                        line[2 + i * 2] = (byte)(rgb >> 8);
                    }
                    if (msg[1] == 239)
                        Console.WriteLine("screen sent");
                    return line;
                default:
                    Console.WriteLine("command 0x{0:X2} acknowledged", msg[0]);
                    break;
            }
            return new byte[] { msg[0], 0x06 };
        }

        private Bitmap Draw()
        {
            Bitmap screen = new Bitmap(240, 320);
            using (Graphics g = Graphics.FromImage(screen))
            using (Font font = new Font(FontFamily.GenericSansSerif, 12f))
            {
                g.Clear(Color.Navy);
                g.FillRectangle(Brushes.Gold, 0, 0, 240, 40);
                g.DrawString("BOSTON X", font, Brushes.Navy, 10, 10);
                string[] lines = {
                    this.Mode == Application ? "Application" : "Bootloader",
                    "S/N " + this.Serial, "Model " + this.Model,
                    this.Clock.ToString("HH:mm:ss"), this.Clock.ToString("dd/MM/yy"),
                    "V" + this.Version + "." + this.Release };
                for (int i = 0; i < lines.Length; i++)
                    g.DrawString(lines[i], font, Brushes.White, 10, 60 + i * 36);
            }
            return screen;
        }

        public void Dispose()
        {
            this.stopped = true;
            this.thread.Join();
            this.pty.Dispose();
        }

        private static void Main(string[] args)
        {
            string link = args.Length > 0 ? args[0] : "/dev/ttyUSB0";
            byte mode = args.Length > 1 && args[1] == "A" ? Application : Bootloader;
            new Device(link, mode);
            Console.WriteLine("Instrument stand-in on {0}, mode '{1}'", link, (char)mode);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
