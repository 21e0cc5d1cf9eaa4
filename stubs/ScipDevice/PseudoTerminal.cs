// Part of the stand-in for the SCip controller (see Program.cs): the serial line. It opens a
// pseudo-terminal pair with openpty from libc and serves on the master side; the host's SerialPort
// opens the slave path (/dev/pts/N), so the project's own SerialPort code runs unchanged.
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace ScipDevice
{
    /// <summary>
    /// A pseudo-terminal pair in raw mode. What the host writes to the slave reaches the handler;
    /// Write answers it.
    /// </summary>
    public class PseudoTerminal : IDisposable
    {
        [DllImport("libc", SetLastError = true)]
        static extern int openpty(out int master, out int slave, IntPtr name, IntPtr termios, IntPtr winsize);
        [DllImport("libc")]
        static extern IntPtr ttyname(int fd);
        [DllImport("libc")]
        static extern int tcgetattr(int fd, byte[] termios);
        [DllImport("libc")]
        static extern void cfmakeraw(byte[] termios);
        [DllImport("libc")]
        static extern int tcsetattr(int fd, int when, byte[] termios);
        [DllImport("libc", SetLastError = true)]
        static extern int poll(ref PollFd fds, uint count, int timeout);
        [DllImport("libc", SetLastError = true)]
        static extern IntPtr read(int fd, byte[] buffer, IntPtr count);
        [DllImport("libc", SetLastError = true)]
        static extern IntPtr write(int fd, byte[] buffer, IntPtr count);
        [DllImport("libc")]
        static extern int close(int fd);

        [StructLayout(LayoutKind.Sequential)]
        struct PollFd
        {
            public int fd;
            public short events;
            public short revents;
        }

        int master, slave;
        volatile bool running = true;
        Thread reader;
        readonly object writeLock = new object();

        /// <summary>
        /// The slave path that the host opens, e.g. /dev/pts/3
        /// </summary>
        public string PortName { get; private set; }

        public PseudoTerminal(Action<byte[]> received)
        {
            if (openpty(out master, out slave, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero) != 0)
                throw new InvalidOperationException("openpty failed: " + Marshal.GetLastWin32Error());
            byte[] termios = new byte[256];                     //Larger than struct termios on any platform
            tcgetattr(slave, termios);
            cfmakeraw(termios);
            tcsetattr(slave, 0, termios);
            PortName = Marshal.PtrToStringAnsi(ttyname(slave));
            // The slave stays open here too, so the master keeps working while the host closes
            // and opens its port.
            reader = new Thread(() => ReadLoop(received)) { IsBackground = true };
            reader.Start();
        }

        void ReadLoop(Action<byte[]> received)
        {
            byte[] buffer = new byte[1024];
            PollFd pfd = new PollFd { fd = master, events = 1 };  //POLLIN
            while (running)
            {
                if (poll(ref pfd, 1, 100) <= 0 || (pfd.revents & 1) == 0) continue;
                int count = (int)read(master, buffer, buffer.Length);
                if (count <= 0) continue;
                byte[] chunk = new byte[count];
                Array.Copy(buffer, chunk, count);
                received(chunk);
            }
        }

        public void Write(byte[] data)
        {
            lock (writeLock)
            {
                int done = 0;
                while (done < data.Length)
                {
                    byte[] rest = data[done..];
                    int count = (int)write(master, rest, rest.Length);
                    if (count <= 0) return;
                    done += count;
                }
            }
        }

        public void Dispose()
        {
            if (!running) return;
            running = false;
            reader.Join();
            close(master);
            close(slave);
        }
    }
}
