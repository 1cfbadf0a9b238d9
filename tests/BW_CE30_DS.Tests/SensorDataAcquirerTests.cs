/*
 * Drives SensorDataAcquirer against a Linux pseudo-terminal: the acquirer opens the slave path as
 * its port, and the test reads and writes the master end. The tests cover a command handshake with
 * WinLanguage.IsCheckingResponse held true, the parsing of a noisy, split stream into events, and
 * a port that fails to open. The static flag is reset afterwards because frame parsing needs it
 * false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using BW_CE30_DS_V0._0._0;
using Microsoft.Win32.SafeHandles;
using Xunit;

namespace BW_CE30_DS.Tests
{
    /// <summary>
    /// A pseudo-terminal stands in for the sensor: the acquirer opens its /dev/pts path, the test
    /// reads and writes the other end.
    /// </summary>
    public class SensorDataAcquirerTests
    {
        [DllImport("libc", SetLastError = true)] private static extern int posix_openpt(int flags);
        [DllImport("libc", SetLastError = true)] private static extern int grantpt(int fd);
        [DllImport("libc", SetLastError = true)] private static extern int unlockpt(int fd);
        [DllImport("libc")] private static extern IntPtr ptsname(int fd);

        private const int O_RDWR = 0x2;
        private const int O_NOCTTY = 0x100;

        /// <summary>
        /// Opens a pseudo-terminal master and unlocks its slave. bufferSize 1 turns off FileStream
        /// buffering, so each Write reaches the acquirer at once. Disposing the stream closes the
        /// descriptor.
        /// </summary>
        private static FileStream OpenSensor(out string ptsPath)
        {
            int fd = posix_openpt(O_RDWR | O_NOCTTY);
            Assert.True(fd >= 0 && grantpt(fd) == 0 && unlockpt(fd) == 0);
            ptsPath = Marshal.PtrToStringAnsi(ptsname(fd));
            return new FileStream(new SafeFileHandle((IntPtr)fd, true), FileAccess.ReadWrite, 1);
        }

        private static void WaitFor(Func<bool> condition)
        {
            // Polls every 20 ms for about 2 s and returns quietly on timeout, so the asserts that
            // follow report the failure.
            for (int i = 0; i < 100 && !condition(); i++) Thread.Sleep(20);
        }

        [Fact]
        public async Task StartHandshake_SendsCommandAndKeepsReplyByte()
        {
            using (FileStream sensor = OpenSensor(out string ptsPath))
            {
                var acquirer = new SensorDataAcquirer();
                int events = 0;
                acquirer.SensorDataChangedEvent += (dp, cnt) => events++;
                // Set before Start, so the read thread only queues bytes and never parses them
                // into frames.
                WinLanguage.IsCheckingResponse = true;
                try
                {
                    acquirer.Initialize(ptsPath, 115200);
                    acquirer.Start();
                    Assert.True(acquirer.Check());

                    byte[] cmd = { 0xAA, 0x55, 0xC1, 0x32, 0x00, 0x90, 0x01, 0x14 };
                    acquirer.EmptyBuffer();
                    acquirer.SendCommand(cmd);
                    byte[] received = new byte[cmd.Length];
                    // A pty read may return fewer bytes than asked, so the loop gathers all eight;
                    // WaitAsync fails the test after 2 s instead of blocking.
                    await Task.Run(() => { int n = 0; while (n < cmd.Length) n += sensor.Read(received, n, cmd.Length - n); }).WaitAsync(TimeSpan.FromSeconds(2));
                    Assert.Equal(cmd, received);
                    // A silent sensor ends the wait for the reply instead of hanging it.
                    Assert.Null(acquirer.ReadResponse());

                    // The sensor accepts and starts streaming at once: the reply and the frame
                    // behind it stay in the buffer for CheckResponse.
                    byte[] reply = { 0x90, 0xAA, 0x55, 0x78, 0x00, 0xE2, 0x59 };
                    sensor.Write(reply, 0, reply.Length);
                    sensor.Flush();
                    // The extra pause gives the read thread time to parse if it would. A buffer
                    // still holding the whole frame, with no event raised, shows that it did not.
                    WaitFor(() => acquirer.SerialPortReadBuffer.Count >= reply.Length);
                    Thread.Sleep(100);
                    Assert.Equal(reply, acquirer.SerialPortReadBuffer.ToArray());
                    Assert.Equal(0, events);
                    Assert.Equal((byte)0x90, acquirer.ReadResponse());
                }
                finally
                {
                    WinLanguage.IsCheckingResponse = false;
                    acquirer.Close();
                }
            }
        }

        [Fact]
        public void Stream_RaisesOneEventPerValidFrame()
        {
            using (FileStream sensor = OpenSensor(out string ptsPath))
            {
                var acquirer = new SensorDataAcquirer();
                var got = new List<(int dist, int deg, long cnt)>();
                // The handler runs on the read thread, so the list is locked on both sides.
                acquirer.SensorDataChangedEvent += (dp, cnt) => { lock (got) got.Add((dp.DistN, dp.DegreeN, cnt)); };
                acquirer.Initialize(ptsPath, 115200);
                acquirer.Start();
                try
                {
                    // Noise with a stray header, 120 cm at -30°, 300 cm at 45° in two pieces,
                    // then a frame whose checksum is off by one.
                    byte[][] pieces =
                    {
                        new byte[] { 0x01, 0xAA, 0x7F, 0x55 },
                        new byte[] { 0xAA, 0x55, 0x78, 0x00, 0xE2, 0x59 },
                        new byte[] { 0xAA, 0x55, 0x2C },
                        new byte[] { 0x01, 0x2D, 0x59 },
                        new byte[] { 0xAA, 0x55, 0x0A, 0x00, 0x00, 0x0A },
                    };
                    foreach (byte[] piece in pieces)
                    {
                        sensor.Write(piece, 0, piece.Length);
                        sensor.Flush();
                        // The pause makes the pieces likely to arrive in separate reads. Parsing
                        // works on the queue, so a frame split across reads comes out the same.
                        Thread.Sleep(50);
                    }

                    // Traced: 01, AA 7F and 55 are each dropped for lacking a header. AA 55 78 00
                    // E2 sums to 0x259, matching 0x59, giving 120 cm at -30°. AA 55 2C 01 2D gives
                    // 0x012C = 300 cm at 45°. The last frame sums to 0x109, so 0x0A misses and it
                    // is dropped.
                    WaitFor(() => { lock (got) return got.Count >= 2; });
                    // The extra wait lets an unwanted third event show up before the check.
                    Thread.Sleep(200);
                    lock (got)
                    {
                        // The counts start at 1 because Start resets cnt and the event passes
                        // ++cnt.
                        Assert.Equal(new[] { (120, -30, 1L), (300, 45, 2L) }, got);
                    }
                }
                finally
                {
                    acquirer.Close();
                }
            }
        }

        [Fact]
        public void PortThatCannotOpen_IsNotCheckedAndCloses()
        {
            var acquirer = new SensorDataAcquirer();
            acquirer.Initialize("/dev/pts/no-such-port", 115200);
            // Start swallows the open failure and creates no read thread, so Close skips the Join.
            acquirer.Start();
            Assert.False(acquirer.Check());
            acquirer.Close();
        }
    }
}
