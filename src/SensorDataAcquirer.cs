using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Threading;

namespace BW_CE30_DS_V0._0._0
{
    public delegate void SensorDataChangedEventHandler(SensorDataPack dp, long cnt);

    /// <summary>
    /// 串口数据采集
    /// </summary>
    public class SensorDataAcquirer
    {
        /// <summary>
        /// Every byte received, in order. Whole frames are taken from the front while
        /// WinLanguage.IsCheckingResponse is false.
        /// </summary>
        public Queue<byte> SerialPortReadBuffer = new Queue<byte>();

        public event SensorDataChangedEventHandler SensorDataChangedEvent;

        /// <summary>
        /// Data frame: 0xAA 0x55, distance (uint16 little-endian, cm), angle (sbyte, degrees),
        /// checksum (low 8 bits of the sum of the five bytes before it).
        /// </summary>
        private const int FrameLength = 6;

        private SerialPort serialPort;
        private Thread readThread;
        private volatile bool flagRunning = false;
        private long cnt = 0;

        public void Initialize(string portName, int baudrate)
        {
            serialPort = new SerialPort(portName, baudrate, Parity.None, 8, StopBits.One);
            serialPort.ReadTimeout = 100;
        }

        public void Start()
        {
            try
            {
                serialPort.Open();
            }
            catch (Exception)
            {
                // Check() stays false and the caller closes.
                return;
            }

            cnt = 0;
            flagRunning = true;
            readThread = new Thread(ReadLoop);
            readThread.IsBackground = true;
            readThread.Start();
        }

        public bool Check()
        {
            return serialPort.IsOpen;
        }

        public void EmptyBuffer()
        {
            lock (SerialPortReadBuffer)
            {
                SerialPortReadBuffer.Clear();
            }
        }

        /// <summary>
        /// Waits up to 2 s until a byte is queued and takes it as the reply to a command.
        /// </summary>
        /// <returns>null when no byte came</returns>
        public byte? ReadResponse()
        {
            DateTime tLimit = DateTime.Now.AddSeconds(2);
            while (SerialPortReadBuffer.Count <= 0)
            {
                if (DateTime.Now > tLimit) return null;
                Thread.Sleep(10);
            }
            lock (SerialPortReadBuffer) return SerialPortReadBuffer.Dequeue();
        }

        public void SendCommand(byte[] cmd)
        {
            if (serialPort.IsOpen) serialPort.Write(cmd, 0, cmd.Length);
        }

        public void Close()
        {
            flagRunning = false;
            if (readThread != null) readThread.Join();
            readThread = null;
            serialPort.Close();
        }

        private void ReadLoop()
        {
            byte[] recv = new byte[256];
            while (flagRunning)
            {
                int n;
                try
                {
                    n = serialPort.Read(recv, 0, recv.Length);
                }
                catch (TimeoutException)
                {
                    n = 0;
                }
                catch (Exception)
                {
                    // The port has gone or been closed.
                    break;
                }

                lock (SerialPortReadBuffer)
                {
                    for (int i = 0; i < n; i++) SerialPortReadBuffer.Enqueue(recv[i]);
                }

                SensorDataPack dp;
                while (!WinLanguage.IsCheckingResponse && (dp = TakeFrame()) != null)
                {
                    SensorDataChangedEvent?.Invoke(dp, ++cnt);
                }
            }
        }

        /// <summary>
        /// Takes the first whole frame from the front of the buffer, skipping the bytes in front
        /// of a header and dropping a frame whose checksum does not match.
        /// </summary>
        /// <returns>null while no whole frame is buffered</returns>
        private SensorDataPack TakeFrame()
        {
            lock (SerialPortReadBuffer)
            {
                while (SerialPortReadBuffer.Count >= FrameLength)
                {
                    byte[] frame = SerialPortReadBuffer.Take(FrameLength).ToArray();
                    int sum = 0;
                    for (int i = 0; i < FrameLength - 1; i++) sum += frame[i];

                    if (frame[0] != 0xAA || frame[1] != 0x55 || (byte)sum != frame[FrameLength - 1])
                    {
                        // The search for a header goes on from the next byte.
                        SerialPortReadBuffer.Dequeue();
                        continue;
                    }

                    for (int i = 0; i < FrameLength; i++) SerialPortReadBuffer.Dequeue();
                    return new SensorDataPack() { DistN = frame[2] | (frame[3] << 8), DegreeN = (sbyte)frame[4] };
                }
                return null;
            }
        }
    }
}
