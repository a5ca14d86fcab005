// Stand-in for DaldaRa.ManagedAsio, the native ASIO host wrapper, and for an ASIO driver, neither
// of which is shipped. One fake driver, "Stand-in ASIO", with 2 inputs and 4 outputs of 32-bit
// integer samples (ASIOSTInt32LSB), at 48 kHz (44.1 and 96 kHz may be set). It follows ASIO's order:
// LoadDriver, Init, then the buffer size and channel queries, CreateBuffers, Start. After Start it
// calls the buffer-switch callback in real time with alternating buffer halves. Before each switch
// the input halves are filled from the raw file named by MANAGEDASIO_STANDIN_CAPTURE (32-bit
// samples interleaved over the inputs; silence without it); after it the output halves are
// appended to the file named by MANAGEDASIO_STANDIN_OUTPUT (32-bit samples interleaved over the
// outputs), when that is set.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace DaldaRa.ManagedAsio
{
    /// <summary>
    /// ASIOError values.
    /// </summary>
    public enum ErrorCode
    {
        OK = 0,
        Success = 0x3f4847a0,
        NotPresent = -1000,
        HWMalfunction = -999,
        InvalidParameter = -998,
        InvalidMode = -997,
        SPNotAdvancing = -996,
        NoClock = -995,
        NoMemory = -994
    }

    /// <summary>
    /// ASIOSampleType values.
    /// </summary>
    public enum SampleType
    {
        Int16MSB = 0,
        Int24MSB = 1,
        Int32MSB = 2,
        Float32MSB = 3,
        Float64MSB = 4,
        Int16LSB = 16,
        Int24LSB = 17,
        Int32LSB = 18,
        Float32LSB = 19,
        Float64LSB = 20
    }

    /// <summary>
    /// asioMessage selectors (kAsio...).
    /// </summary>
    public enum AsioSelector
    {
        SelectorSupported = 1,
        EngineVersion = 2,
        ResetRequest = 3,
        BufferSizeChange = 4,
        ResyncRequest = 5,
        LatenciesChanged = 6,
        SupportsTimeInfo = 7,
        SupportsTimeCode = 8,
        MMCCommand = 9,
        SupportsInputMonitor = 10
    }

    public struct BufferSizeInfo
    {
        public int MinSize;
        public int MaxSize;
        public int PreferredSize;
        public int Granularity;
    }

    public struct ChannelNumberInfo
    {
        public int Input;
        public int Output;
    }

    public class ChannelInfo
    {
        public int Channel { get; internal set; }
        public bool IsInput { get; internal set; }
        public SampleType Type { get; internal set; }
        public string Name { get; internal set; }
    }

    /// <summary>
    /// ASIOTime, as the time-info buffer switch passes it.
    /// </summary>
    public class Time
    {
        public double SamplePosition { get; set; }
    }

    public delegate void BufferSwitch(int doubleBufferIndex, bool directProcess);

    public delegate Time BufferSwitchTimeInfo(Time parameters, int doubleBufferIndex, bool directProcess);

    public delegate int AsioMessage(AsioSelector selector, int value, IntPtr message, ref double opt);

    public delegate void SampleRateDidChange(double sampleRate);

    public class Callbacks
    {
        public BufferSwitch BufferSwitch { get; set; }
        public BufferSwitchTimeInfo BufferSwitchTimeInfo { get; set; }
        public AsioMessage Message { get; set; }
        public SampleRateDidChange SampleRateDidChange { get; set; }
    }

    /// <summary>
    /// ASIOBufferInfo: the channel asked for, and the two halves CreateBuffers gives it.
    /// </summary>
    public class BufferInfo
    {
        internal readonly IntPtr[] Buffers = new IntPtr[2];

        public int ChannelNum { get; set; }

        public bool IsInput { get; set; }

        public IntPtr GetBufferPointer(int doubleBufferIndex)
        {
            return Buffers[doubleBufferIndex];
        }
    }

    /// <summary>
    /// The installed drivers (AsioDrivers).
    /// </summary>
    public class Drivers
    {
        internal const string DriverName = "Stand-in ASIO";
        private static string _current = string.Empty;

        public string[] GetDriverNames()
        {
            return new[] { DriverName };
        }

        public string GetCurrentDriverName()
        {
            return _current;
        }

        public bool LoadDriver(string name)
        {
            if (name != DriverName)
                return false;
            _current = name;
            return true;
        }

        public void RemoveCurrentDriver()
        {
            ManagedAsio.Exit();
            _current = string.Empty;
        }

        internal static bool IsLoaded
        {
            get { return _current == DriverName; }
        }
    }

    public static class ManagedAsio
    {
        private const int Inputs = 2;
        private const int Outputs = 4;
        private const int BytesPerSample = 4;

        private static bool _initialized;
        private static double _sampleRate = 48000;
        private static BufferInfo[] _buffers;
        private static int _bufferSize;
        private static Callbacks _callbacks;
        private static Thread _clock;
        private static volatile bool _running;
        private static Stream _capture;

        public static ErrorCode Init()
        {
            if (!Drivers.IsLoaded)
                return ErrorCode.NotPresent;
            _initialized = true;
            return ErrorCode.OK;
        }

        /// <summary>
        /// ASIOGetBufferSize; all zero before Init.
        /// </summary>
        public static BufferSizeInfo BufferSize
        {
            get
            {
                if (!_initialized)
                    return new BufferSizeInfo();
                return new BufferSizeInfo { MinSize = 64, MaxSize = 2048, PreferredSize = 1024, Granularity = -1 };
            }
        }

        public static ChannelNumberInfo Channels
        {
            get { return _initialized ? new ChannelNumberInfo { Input = Inputs, Output = Outputs } : new ChannelNumberInfo(); }
        }

        public static ChannelInfo GetChannelInfo(int channel, bool isInput)
        {
            if (!_initialized || channel < 0 || channel >= (isInput ? Inputs : Outputs))
                throw new ArgumentOutOfRangeException("channel");
            return new ChannelInfo
            {
                Channel = channel,
                IsInput = isInput,
                Type = SampleType.Int32LSB,
                Name = (isInput ? "In " : "Out ") + (channel + 1)
            };
        }

        public static ErrorCode SetSampleRate(double sampleRate)
        {
            if (!_initialized)
                return ErrorCode.NotPresent;
            if (sampleRate != 44100 && sampleRate != 48000 && sampleRate != 96000)
                return ErrorCode.NoClock;
            _sampleRate = sampleRate;
            return ErrorCode.OK;
        }

        public static double GetSampleRate()
        {
            return _sampleRate;
        }

        public static ErrorCode OutputReady()
        {
            // This stub returns OK with no effect, since the output halves are read right after
            // each buffer switch whether or not this is called; an ASIO driver that supports
            // OutputReady uses it to take the output earlier and lower latency.
            return _initialized ? ErrorCode.OK : ErrorCode.NotPresent;
        }

        public static ErrorCode CreateBuffers(BufferInfo[] bufferInfos, int bufferSize, Callbacks callbacks)
        {
            if (!_initialized)
                return ErrorCode.NotPresent;
            // Any size from 64 to 2048 passes this check, though BufferSize reports a granularity
            // of -1, which in ASIO means only powers of two.
            if (bufferSize < BufferSize.MinSize || bufferSize > BufferSize.MaxSize || callbacks == null || callbacks.BufferSwitch == null)
                return ErrorCode.InvalidParameter;
            DisposeBuffers();
            foreach (BufferInfo info in bufferInfos)
            {
                if (info.ChannelNum < 0 || info.ChannelNum >= (info.IsInput ? Inputs : Outputs))
                    return ErrorCode.InvalidParameter;
                for (int half = 0; half < 2; half++)
                {
                    info.Buffers[half] = Marshal.AllocHGlobal(bufferSize * BytesPerSample);
                    ClearPointerArray(info.Buffers[half], bufferSize * BytesPerSample);
                }
            }
            _buffers = bufferInfos;
            _bufferSize = bufferSize;
            _callbacks = callbacks;
            return ErrorCode.OK;
        }

        public static ErrorCode Start()
        {
            if (_buffers == null)
                return ErrorCode.InvalidMode;
            if (_running)
                return ErrorCode.OK;
            string capture = Environment.GetEnvironmentVariable("MANAGEDASIO_STANDIN_CAPTURE");
            _capture = string.IsNullOrEmpty(capture) ? null : new FileStream(capture, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            _running = true;
            _clock = new Thread(Clock) { IsBackground = true, Name = "ManagedAsio stand-in clock" };
            _clock.Start();
            return ErrorCode.OK;
        }

        public static ErrorCode Stop()
        {
            _running = false;
            if (_clock != null && Thread.CurrentThread != _clock)
                _clock.Join();
            _clock = null;
            if (_capture != null)
                _capture.Close();
            _capture = null;
            return ErrorCode.OK;
        }

        public static ErrorCode DisposeBuffers()
        {
            if (_buffers == null)
                return ErrorCode.InvalidMode;
            Stop();
            foreach (BufferInfo info in _buffers)
            {
                for (int half = 0; half < 2; half++)
                {
                    if (info.Buffers[half] != IntPtr.Zero)
                        Marshal.FreeHGlobal(info.Buffers[half]);
                    info.Buffers[half] = IntPtr.Zero;
                }
            }
            _buffers = null;
            return ErrorCode.OK;
        }

        public static ErrorCode Exit()
        {
            if (_buffers != null)
                DisposeBuffers();
            _initialized = false;
            return ErrorCode.OK;
        }

        public static void Copy(IntPtr source, byte[] destination, int offset, int count)
        {
            Marshal.Copy(source, destination, offset, count);
        }

        public static void Copy(byte[] source, IntPtr destination, int offset, int count)
        {
            Marshal.Copy(source, offset, destination, count);
        }

        public static void ClearPointerArray(IntPtr pointer, int byteCount)
        {
            Marshal.Copy(new byte[byteCount], 0, pointer, byteCount);
        }

        /// <summary>
        /// Calls the buffer switch once a buffer half of time has passed, alternating the halves.
        /// </summary>
        private static void Clock()
        {
            var watch = Stopwatch.StartNew();
            // Switches are paced by elapsed Stopwatch time rather than a device clock. At 48 kHz
            // with 1024-sample buffers, one half lasts about 21.3 ms, and if the loop falls
            // behind, several switches run back to back to catch up.
            double halfSeconds = _bufferSize / _sampleRate;
            long switches = 0;
            while (_running)
            {
                Thread.Sleep(2);
                while (_running && watch.Elapsed.TotalSeconds >= (switches + 1) * halfSeconds)
                {
                    int index = (int)(switches++ % 2);
                    Capture(index);
                    // The stub only ever calls BufferSwitch and never calls Message,
                    // BufferSwitchTimeInfo or SampleRateDidChange. An ASIO driver may ask the
                    // host, through the message callback, whether it supports time info, and then
                    // call the time-info buffer switch instead.
                    _callbacks.BufferSwitch(index, false);
                    Play(index);
                }
            }
        }

        private static List<BufferInfo> BuffersOf(bool isInput)
        {
            var list = new List<BufferInfo>();
            foreach (BufferInfo info in _buffers)
            {
                if (info.IsInput == isInput)
                    list.Add(info);
            }
            list.Sort((a, b) => a.ChannelNum.CompareTo(b.ChannelNum));
            return list;
        }

        private static void Capture(int index)
        {
            List<BufferInfo> inputs = BuffersOf(true);
            var frames = new byte[_bufferSize * Inputs * BytesPerSample];
            if (_capture != null)
            {
                int read = 0, n;
                while (read < frames.Length && (n = _capture.Read(frames, read, frames.Length - read)) > 0)
                    read += n;
            }
            foreach (BufferInfo info in inputs)
            {
                var half = new byte[_bufferSize * BytesPerSample];
                for (int i = 0; i < _bufferSize; i++)
                    Array.Copy(frames, (i * Inputs + info.ChannelNum) * BytesPerSample, half, i * BytesPerSample, BytesPerSample);
                Marshal.Copy(half, 0, info.Buffers[index], half.Length);
            }
        }

        private static void Play(int index)
        {
            string path = Environment.GetEnvironmentVariable("MANAGEDASIO_STANDIN_OUTPUT");
            if (string.IsNullOrEmpty(path))
                return;
            var frames = new byte[_bufferSize * Outputs * BytesPerSample];
            foreach (BufferInfo info in BuffersOf(false))
            {
                var half = new byte[_bufferSize * BytesPerSample];
                Marshal.Copy(info.Buffers[index], half, 0, half.Length);
                for (int i = 0; i < _bufferSize; i++)
                    Array.Copy(half, i * BytesPerSample, frames, (i * Outputs + info.ChannelNum) * BytesPerSample, BytesPerSample);
            }
            using (var output = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete))
            {
                output.Write(frames, 0, frames.Length);
            }
        }
    }
}
