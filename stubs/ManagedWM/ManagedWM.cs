// Stand-in for DaldaRa.ManagedWM, the native waveIn/waveOut (winmm) wrapper, which was not
// shipped. Its devices are simulated in real time: a WaveInDevice delivers each buffer half when
// that much time has passed, with raw PCM read from the file named by MANAGEDWM_STANDIN_CAPTURE
// (silence without it); a WaveOutDevice asks for a buffer half when one has played, keeping two
// queued as a double-buffered waveOut does, and appends what it plays (after its volume) as raw PCM
// to the file named by MANAGEDWM_STANDIN_OUTPUT when that is set.
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace DaldaRa.ManagedWM
{
    /// <summary>
    /// Device list of the waveIn and waveOut devices; the mapper is asked for with no index.
    /// </summary>
    public static class ManagedWM
    {
        private static readonly string[] InputDevices = { "Stand-in Microphone", "Stand-in Line In" };
        private static readonly string[] OutputDevices = { "Stand-in Speakers", "Stand-in Line Out" };
        internal const string Mapper = "Microsoft Sound Mapper";

        public static int GetWaveinDevNum()
        {
            return InputDevices.Length;
        }

        public static WaveInCaps GetWaveInDevCaps(int deviceId)
        {
            return new WaveInCaps { ProductName = InputDevices[deviceId] };
        }

        public static WaveInCaps GetWaveInDevCaps()
        {
            return new WaveInCaps { ProductName = Mapper };
        }

        public static int GetWaveoutDevNum()
        {
            return OutputDevices.Length;
        }

        public static WaveOutCaps GetWaveOutDevCaps(int deviceId)
        {
            return new WaveOutCaps { ProductName = OutputDevices[deviceId] };
        }

        public static WaveOutCaps GetWaveOutDevCaps()
        {
            return new WaveOutCaps { ProductName = Mapper };
        }

        internal static void CheckDevice(uint deviceId, string[] devices)
        {
            if (deviceId >= devices.Length)
                throw new ArgumentOutOfRangeException("deviceId", deviceId, "No such device.");
        }

        internal static void CheckInput(uint deviceId)
        {
            CheckDevice(deviceId, InputDevices);
        }

        internal static void CheckOutput(uint deviceId)
        {
            CheckDevice(deviceId, OutputDevices);
        }
    }

    public class WaveInCaps
    {
        public string ProductName { get; internal set; }
    }

    public class WaveOutCaps
    {
        public string ProductName { get; internal set; }
    }

    /// <summary>
    /// PCM format of a device (WAVEFORMATEX).
    /// </summary>
    public class WaveFormat
    {
        public short BitsPerSample { get; set; }
        public short Channels { get; set; }
        public int SamplesPerSec { get; set; }

        internal int BlockAlign
        {
            get { return Channels * BitsPerSample / 8; }
        }
    }

    public class DataReadyEventArgs : EventArgs
    {
        public DataReadyEventArgs(byte[] bufferHalf)
        {
            BufferHalf = bufferHalf;
        }

        /// <summary>
        /// Recorded bytes (WaveInDevice) or the bytes to fill for playing (WaveOutDevice).
        /// </summary>
        public byte[] BufferHalf { get; private set; }
    }

    public delegate void DataReadyEventHandler(object sender, DataReadyEventArgs e);

    /// <summary>
    /// A device clock: while running it calls Tick once for every buffer half of time passed.
    /// </summary>
    public abstract class SimulatedWaveDevice
    {
        private readonly Stopwatch _watch = new Stopwatch();
        private readonly Thread _thread;
        private long _halvesDone;
        private volatile bool _closed;

        protected SimulatedWaveDevice(WaveFormat format, int bufferHalfSampleSize)
        {
            Format = format;
            HalfBytes = bufferHalfSampleSize * format.BlockAlign;
            HalfSeconds = bufferHalfSampleSize / (double)format.SamplesPerSec;
            _thread = new Thread(Clock) { IsBackground = true, Name = "ManagedWM stand-in clock" };
            _thread.Start();
        }

        protected WaveFormat Format { get; private set; }

        protected int HalfBytes { get; private set; }

        protected double HalfSeconds { get; private set; }

        protected abstract void Tick();

        protected void StartClock()
        {
            _watch.Start();
        }

        protected void PauseClock()
        {
            _watch.Stop();
        }

        protected void ResetClock()
        {
            lock (this)
            {
                _watch.Reset();
                _halvesDone = 0;
            }
        }

        public void Close()
        {
            _closed = true;
            _watch.Stop();
            if (Thread.CurrentThread != _thread)
                _thread.Join();
        }

        private void Clock()
        {
            while (!_closed)
            {
                Thread.Sleep(5);
                lock (this)
                {
                    while (!_closed && _watch.Elapsed.TotalSeconds >= (_halvesDone + 1) * HalfSeconds)
                    {
                        _halvesDone++;
                        Tick();
                    }
                }
            }
        }
    }

    /// <summary>
    /// A waveIn device: after Record it raises DataReady with each recorded half.
    /// </summary>
    public class WaveInDevice : SimulatedWaveDevice
    {
        private Stream _capture;

        /// <summary>
        /// Opens the wave mapper.
        /// </summary>
        public WaveInDevice(WaveFormat format, int bufferHalfSampleSize)
            : base(format, bufferHalfSampleSize)
        {
        }

        public WaveInDevice(uint deviceId, WaveFormat format, int bufferHalfSampleSize)
            : base(format, bufferHalfSampleSize)
        {
            ManagedWM.CheckInput(deviceId);
        }

        public event DataReadyEventHandler DataReady;

        public void Record()
        {
            if (_capture == null)
            {
                string path = Environment.GetEnvironmentVariable("MANAGEDWM_STANDIN_CAPTURE");
                _capture = string.IsNullOrEmpty(path) ? (Stream)null : new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            }
            StartClock();
        }

        public void Pause()
        {
            PauseClock();
        }

        public void Stop()
        {
            ResetClock();
        }

        protected override void Tick()
        {
            var half = new byte[HalfBytes];
            if (_capture != null)
            {
                int read = 0, n;
                while (read < half.Length && (n = _capture.Read(half, read, half.Length - read)) > 0)
                    read += n;
            }
            if (DataReady != null)
                DataReady(this, new DataReadyEventArgs(half));
        }
    }

    /// <summary>
    /// A waveOut device: Play asks (DataRequested) for two halves to queue, then for one more
    /// each time a queued half has played.
    /// </summary>
    public class WaveOutDevice : SimulatedWaveDevice
    {
        private const int QueueLength = 2;
        private readonly System.Collections.Generic.Queue<byte[]> _queue = new System.Collections.Generic.Queue<byte[]>();
        private float _volume = 1;

        /// <summary>
        /// Opens the wave mapper.
        /// </summary>
        public WaveOutDevice(WaveFormat format, int bufferHalfSampleSize)
            : base(format, bufferHalfSampleSize)
        {
        }

        public WaveOutDevice(uint deviceId, WaveFormat format, int bufferHalfSampleSize)
            : base(format, bufferHalfSampleSize)
        {
            ManagedWM.CheckOutput(deviceId);
        }

        public event DataReadyEventHandler DataRequested;

        /// <summary>
        /// Bytes queued in the device and not yet played.
        /// </summary>
        public int QueuedBytes
        {
            get
            {
                lock (_queue)
                {
                    return _queue.Count * HalfBytes;
                }
            }
        }

        /// <summary>
        /// Starts, or restarts after Pause, the queued halves.
        /// </summary>
        public void Play()
        {
            while (QueuedBytes < QueueLength * HalfBytes)
                Enqueue();
            StartClock();
        }

        public void Pause()
        {
            PauseClock();
        }

        /// <summary>
        /// Stops and drops what is queued (waveOutReset).
        /// </summary>
        public void Stop()
        {
            ResetClock();
            lock (_queue)
            {
                _queue.Clear();
            }
        }

        /// <summary>
        /// Linear volume, 0 to 1.
        /// </summary>
        public void SetVolume(float volume)
        {
            if (volume < 0 || volume > 1)
                throw new ArgumentOutOfRangeException("volume");
            _volume = volume;
        }

        private void Enqueue()
        {
            var half = new byte[HalfBytes];
            if (DataRequested != null)
                DataRequested(this, new DataReadyEventArgs(half));
            lock (_queue)
            {
                _queue.Enqueue(half);
            }
        }

        protected override void Tick()
        {
            byte[] played;
            lock (_queue)
            {
                if (_queue.Count == 0)
                    return;
                played = _queue.Dequeue();
            }
            Write(played);
            Enqueue();
        }

        private void Write(byte[] half)
        {
            string path = Environment.GetEnvironmentVariable("MANAGEDWM_STANDIN_OUTPUT");
            if (string.IsNullOrEmpty(path))
                return;
            int bytesPerSample = Format.BitsPerSample / 8;
            if (_volume < 1 && bytesPerSample > 0)
            {
                // 8-bit samples are unsigned, wider ones signed; all are little-endian.
                int offset = bytesPerSample == 1 ? 128 : 0;
                for (int i = 0; i + bytesPerSample <= half.Length; i += bytesPerSample)
                {
                    int sample = bytesPerSample == 1 ? half[i] - offset : (sbyte)half[i + bytesPerSample - 1];
                    for (int b = bytesPerSample - 2; b >= 0; b--)
                        sample = (sample << 8) | half[i + b];
                    sample = (int)Math.Round(sample * (double)_volume) + offset;
                    for (int b = 0; b < bytesPerSample; b++)
                        half[i + b] = (byte)(sample >> (8 * b));
                }
            }
            using (var output = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete))
            {
                output.Write(half, 0, half.Length);
            }
        }
    }
}
