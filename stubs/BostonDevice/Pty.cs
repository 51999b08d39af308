// Part of the instrument stand-in: the serial line of a USB serial adapter, as a pseudo-terminal
// whose slave side is linked at a serial port path (e.g. /dev/ttyUSB0) for the updater to open.
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace BostonDevice
{
    public sealed class Pty : IDisposable
    {
        [StructLayout(LayoutKind.Sequential)]
        private struct PollFd { public int Fd; public short Events; public short Revents; }

        [DllImport("libc", SetLastError = true)] private static extern int posix_openpt(int flags);
        [DllImport("libc")] private static extern int grantpt(int fd);
        [DllImport("libc")] private static extern int unlockpt(int fd);
        [DllImport("libc")] private static extern IntPtr ptsname(int fd);
        [DllImport("libc", SetLastError = true)] private static extern int open(string path, int flags);
        [DllImport("libc")] private static extern int close(int fd);
        [DllImport("libc")] private static extern int tcgetattr(int fd, byte[] termios);
        [DllImport("libc")] private static extern void cfmakeraw(byte[] termios);
        [DllImport("libc")] private static extern int tcsetattr(int fd, int actions, byte[] termios);
        [DllImport("libc")] private static extern int symlink(string target, string link);
        [DllImport("libc", SetLastError = true)] private static extern int poll(ref PollFd fd, uint count, int timeout);
        [DllImport("libc", SetLastError = true)] private static extern IntPtr read(int fd, byte[] buf, IntPtr count);
        [DllImport("libc", SetLastError = true)] private static extern IntPtr write(int fd, byte[] buf, IntPtr count);

        private const int O_RDWR = 2, O_NOCTTY = 0x100, EINTR = 4;
        private readonly int master, slave;
        private readonly byte[] inBuf = new byte[4096];
        private int inPos, inLen;

        public readonly string Link;

        public Pty(string link)
        {
            this.master = posix_openpt(O_RDWR | O_NOCTTY);
            if (this.master < 0 || grantpt(this.master) != 0 || unlockpt(this.master) != 0)
                throw new IOException("Cannot open a pseudo-terminal (errno " + Marshal.GetLastWin32Error() + ")");
            string slaveName = Marshal.PtrToStringAnsi(ptsname(this.master));
            // The slave stays open here too, so that the updater may close and reopen the port.
            this.slave = open(slaveName, O_RDWR | O_NOCTTY);
            byte[] termios = new byte[256];
            tcgetattr(this.slave, termios);
            cfmakeraw(termios);
            tcsetattr(this.slave, 0, termios);
            this.Link = link;
            File.Delete(link);
            if (symlink(slaveName, link) != 0)
                throw new IOException("Cannot link " + slaveName + " at " + link);
        }

        /// <summary>Next byte from the updater, or -1 when none comes within the timeout.</summary>
        public int ReadByte(int timeoutMs)
        {
            if (this.inPos == this.inLen)
            {
                PollFd fd = new PollFd { Fd = this.master, Events = 1 };
                int ready;
                while (Interrupted(ready = poll(ref fd, 1, timeoutMs)))
                {
                }
                if (ready <= 0)
                    return -1;
                while (Interrupted(this.inLen = (int)read(this.master, this.inBuf, (IntPtr)this.inBuf.Length)))
                {
                }
                this.inPos = 0;
                if (this.inLen <= 0)
                {
                    this.inLen = 0;
                    return -1;
                }
            }
            return this.inBuf[this.inPos++];
        }

        public void Write(byte[] data)
        {
            for (int off = 0, n; off < data.Length; off += n)
            {
                byte[] rest = new byte[data.Length - off];
                Array.Copy(data, off, rest, 0, rest.Length);
                while (Interrupted(n = (int)write(this.master, rest, (IntPtr)rest.Length)))
                {
                }
                if (n <= 0)
                    throw new IOException("Write to the pseudo-terminal failed");
            }
        }

        /// <summary>Mono's collector stops threads with signals, which cut a waiting call short.</summary>
        private static bool Interrupted(int result)
        {
            return result < 0 && Marshal.GetLastWin32Error() == EINTR;
        }

        public void Dispose()
        {
            File.Delete(this.Link);
            close(this.slave);
            close(this.master);
        }
    }
}
