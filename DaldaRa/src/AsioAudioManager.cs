/*
 * Wraps a managed ASIO layer as one process-wide audio engine. Initialization loads a driver,
 * fixes the sample rate at 48000 and sets up double buffers for the chosen input and output
 * channels, then starts the driver. On each buffer switch, every output half is cleared and the
 * switch is passed to ProcessBuffer subscribers. Player and recorder factories build processors
 * from per-channel packs kept in two lists, so they need a finished initialization. A background
 * thread waits for the driver's reset request and re-runs Init, CreateBuffers and Start with the
 * stored channel array and callbacks.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.IO;
using DaldaRa.ManagedAsio;


namespace DaldaRa
{
    public static class AsioAudioManager
    {
        #region Private fields

        /// <summary>
        /// Set to true only as the last step of InitializeAudioDriver, after Start succeeds. An
        /// exception partway through initialization leaves it false, and CloseAudioDriver then
        /// returns at once.
        /// </summary>
        private static bool _isInitialized;

        /// <summary>
        /// Single driver registry for the process; LoadDriver, GetDriverNames and
        /// RemoveCurrentDriver all act on this instance.
        /// </summary>
        private static readonly Drivers DriverList = new Drivers();

        /// <summary>
        /// Samples per buffer half: the driver's reported maximum, or 512 when it reports 0. The
        /// same value goes to CreateBuffers and sizes every host buffer and meter.
        /// </summary>
        private static int _bufferLen;

        /// <summary>
        /// Both lists are indexed by position in the channel arrays given to initialization, not by
        /// driver channel number. For example, with inputChannels {2, 5}, AvailableInputChannels[0]
        /// wraps driver channel 2. The factories and GetChannelPack index these lists.
        /// </summary>
        private static readonly List<InputOutputChannelPack> AvailableInputChannels = new List<InputOutputChannelPack>();
        private static readonly List<InputOutputChannelPack> AvailableOutputChannels = new List<InputOutputChannelPack>();

        /// <summary>
        /// Probed once during initialization; the buffer-switch callback calls OutputReady after
        /// each switch only when this is true.
        /// </summary>
        private static bool _supportsOutputReady;

        /// <summary>
        /// Inputs come first, then outputs. This is the same array that CreateBuffers receives, and
        /// the reset thread passes it again on every restart.
        /// </summary>
        private static BufferInfo[] _availableChannels;


        /// <summary>
        /// Kept in a static field so the delegate object stays referenced while the driver runs,
        /// and so the reset thread can pass the same callbacks to CreateBuffers.
        /// </summary>
        private static Callbacks _callback;

        /// <summary>
        /// Auto-reset event set by MessageCB on a reset request and consumed by the reset thread.
        /// Several Sets made before the thread wakes collapse into one restart.
        /// </summary>
        private static readonly AutoResetEvent CriticalResetAre = new AutoResetEvent(false);

        /// <summary>
        /// Created on the first initialization only; later initializations skip creation while this
        /// field is non-null, and CloseAudioDriver does not stop it.
        /// </summary>
        private static Thread _criticalResetThread;

        #endregion

        #region Public Properties

        /// <summary>
        /// The add and remove accessors use a compare-and-swap loop so subscribers can change from
        /// any thread while the driver thread reads _processBuffer. If another thread swaps the
        /// delegate between the read and the exchange, the loop retries with the newer value, so no
        /// handler is lost.
        /// </summary>
        internal static event BufferSwitch ProcessBuffer
        {
            add
            {
                BufferSwitch prevHandler;
                BufferSwitch currentHandler = _processBuffer;
                do
                {
                    prevHandler = currentHandler;
                    BufferSwitch newHandler = (BufferSwitch)System.Delegate.Combine(
                        prevHandler, value);
                    currentHandler = System.Threading.Interlocked.CompareExchange<BufferSwitch>(
                        ref _processBuffer, newHandler, prevHandler);
                }
                while (currentHandler != prevHandler);
            }
            remove
            {
                BufferSwitch prevHandler;
                BufferSwitch currentHandler = _processBuffer;
                do
                {
                    prevHandler = currentHandler;
                    // Delegate.Remove takes out the last occurrence of value, and returns the list
                    // unchanged when value was never subscribed.
                    BufferSwitch newHandler = (BufferSwitch)System.Delegate.Remove(
                        prevHandler, value as BufferSwitch);
                    currentHandler = System.Threading.Interlocked.CompareExchange<BufferSwitch>(
                        ref _processBuffer, newHandler, prevHandler);
                }
                while (currentHandler != prevHandler);
            }
        }
        public static Drivers DriverManager
        {
            get { return DriverList; }

        }
        public static int SamplesInEachBufferHalf
        {
            get { return _bufferLen; }
        }
        /// <summary>
        /// Four bytes per sample: a 512-sample half gives 2048 bytes, which is the host buffer
        /// length of each channel pack.
        /// </summary>
        public static int BufferHalfByteLength
        {
            get { return SamplesInEachBufferHalf * 4; }
        }

        public static bool IsAudioDriverInitialized
        {
            get { return _isInitialized; }
        }
        #endregion

        #region Static Methods

        public static string[] GetDriverNames()
        {
            return DriverList.GetDriverNames();
        }

        /// <summary>
        /// Null channel arrays make the full overload open every input and output channel the
        /// driver reports.
        /// </summary>
        public static void InitializeAudioDriver(string driverName)
        {
            InitializeAudioDriver(driverName, null, null);
        }

        /// <summary>
        /// Steps run in this order: load, start the reset thread, Init, read the buffer size, set
        /// the rate, probe OutputReady, build the channel lists and callbacks, CreateBuffers,
        /// Start. Any failed step throws before the initialized flag is set.
        /// </summary>
        public static void InitializeAudioDriver(string driverName, int[] inputChannels, int[] outputChannels)
        {
            // A driver already running, the asked one too, is closed first.
            if (_isInitialized) CloseAudioDriver();


            if (!DriverList.LoadDriver(driverName))
                throw new ApplicationException("Could not load driver: " + driverName);

            if (_criticalResetThread == null)
            {
                _criticalResetThread = new Thread(CriticalDriverRestart);
                _criticalResetThread.IsBackground = true;
                _criticalResetThread.Start();
            }

            // ASIO reports the buffer sizes only after init.
            ManagedAsio.ManagedAsio.Init();
            BufferSizeInfo bufferSize = ManagedAsio.ManagedAsio.BufferSize;
            // Example: a driver maximum of 1024 gives 1024 samples and 4096 bytes per half.
            if (bufferSize.MaxSize == 0)
                _bufferLen = 512; //default
            else _bufferLen = bufferSize.MaxSize;

            // The rate is fixed here, and every factory rejects a requested rate that differs from
            // what the driver reports back.
            if (ManagedAsio.ManagedAsio.SetSampleRate(48000) != ErrorCode.OK)
                throw new ApplicationException("Unable to set sample rate.");

            _supportsOutputReady = ManagedAsio.ManagedAsio.OutputReady() == ErrorCode.OK;

            // If either array is null, both are replaced, even when the other was given. A driver
            // with 2 inputs and 4 outputs then gets {0, 1} and {0, 1, 2, 3}.
            if (inputChannels == null || outputChannels == null)
            {
                ChannelNumberInfo channelNumberInfo = ManagedAsio.ManagedAsio.Channels;
                inputChannels = new int[channelNumberInfo.Input];
                outputChannels = new int[channelNumberInfo.Output];

                FillSeries(inputChannels);
                FillSeries(outputChannels);
            }

            // channelIndex carries on from the input loop into the output loop, so outputs land
            // directly after the inputs.
            _availableChannels = new BufferInfo[inputChannels.Length + outputChannels.Length];
            AvailableInputChannels.Clear();
            AvailableOutputChannels.Clear();
            int channelIndex = 0;

            foreach (int channelNum in inputChannels)
            {
                BufferInfo bufferInfo = new BufferInfo();
                bufferInfo.ChannelNum = channelNum;
                bufferInfo.IsInput = true;

                // Each pack records the channel's sample type as the driver reports it and gets a
                // host buffer one half long.
                AvailableInputChannels.Add(new InputOutputChannelPack(bufferInfo, ManagedAsio.ManagedAsio.GetChannelInfo(channelNum, true).Type, BufferHalfByteLength));
                _availableChannels[channelIndex++] = bufferInfo;
            }

            foreach (int channelNum in outputChannels)
            {
                BufferInfo bufferInfo = new BufferInfo();
                bufferInfo.ChannelNum = channelNum;
                bufferInfo.IsInput = false;
                AvailableOutputChannels.Add(new InputOutputChannelPack(bufferInfo,
                                                                       ManagedAsio.ManagedAsio.GetChannelInfo(channelNum, false).Type,
                                                                       BufferHalfByteLength));
                _availableChannels[channelIndex++] = bufferInfo;
            }

            // Only BufferSwitch and Message do real work; the time-info callback returns an empty
            // Time and the rate-change callback ignores its argument.
            _callback = new Callbacks();
            _callback.BufferSwitch = BufferSwitchCB;
            _callback.BufferSwitchTimeInfo = BufferSwitchTimeInfoCB;
            _callback.Message = MessageCB;
            _callback.SampleRateDidChange = SampleRateDidChangeCB;


            ErrorCode asioError = ManagedAsio.ManagedAsio.CreateBuffers(_availableChannels, _bufferLen, _callback);
            if (asioError != ErrorCode.OK)
                throw new ApplicationException("Could not create buffers on ASIO driver.");


            asioError = ManagedAsio.ManagedAsio.Start();

            if (asioError != ErrorCode.OK)
                throw new ApplicationException("Unable to start ASIO driver.");

            _isInitialized = true;
        }

        /// <summary>
        /// Writes 0, 1, …, n-1, selecting every driver channel in order.
        /// </summary>
        private static void FillSeries(int[] array)
        {
            for (int i = 0; i < array.Length; i++)
                array[i] = i;
        }

        /// <summary>
        /// Does nothing when not initialized. Otherwise it runs Stop, DisposeBuffers, Exit and
        /// driver removal in that order. A failing DisposeBuffers or Exit throws before the flag is
        /// cleared, so it stays true. The result of Stop is not checked. The channel lists are not
        /// cleared here.
        /// </summary>
        public static void CloseAudioDriver()
        {
            if (!_isInitialized)
                return;

            ManagedAsio.ManagedAsio.Stop();
            ErrorCode asioError = ManagedAsio.ManagedAsio.DisposeBuffers();
            if (asioError != ErrorCode.OK)
                throw new ApplicationException("Could not Dispose buffers. ASIO returned:" + asioError);


            asioError = ManagedAsio.ManagedAsio.Exit();
            if (asioError != ErrorCode.OK)
                throw new ApplicationException("Could not Exit from asio driver. ASIO returned:" + asioError);


            DriverManager.RemoveCurrentDriver();

            _isInitialized = false;
        }

        /// <summary>
        /// Channel arguments are positions in AvailableOutputChannels. An index outside the list
        /// throws ArgumentOutOfRangeException from the List indexer. Left and right go into
        /// separate pack arrays of one binding.
        /// </summary>
        public static AsioOutputProcessor CreateStereoPlayer(int leftChannel, int rightChannel, short bitsPerSample, int samplesPerSecond)
        {
            if (!IsAudioDriverInitialized)
                throw new NotInitializedException();

            if (samplesPerSecond != ManagedAsio.ManagedAsio.GetSampleRate())
                throw new ApplicationException("For now, only samplerate " + ManagedAsio.ManagedAsio.GetSampleRate() + " is supported.");


            ChannelStreamBinding singleBinding = new ChannelStreamBinding("Stereo",
                                                     new InputOutputChannelPack[] { AvailableOutputChannels[leftChannel] },
                                                     new InputOutputChannelPack[] { AvailableOutputChannels[rightChannel] });


            return new AsioOutputProcessor(new ChannelStreamBinding[] { singleBinding }, bitsPerSample);
        }

        /// <summary>
        /// One output pack in a single binding; the processor gets that binding and the bit depth.
        /// </summary>
        public static AsioOutputProcessor CreateMonoPlayer(int channelNum, short bitsPerSample, int samplesPerSecond)
        {
            if (!IsAudioDriverInitialized)
                throw new NotInitializedException();

            if (samplesPerSecond != ManagedAsio.ManagedAsio.GetSampleRate())
                throw new ApplicationException("For now, only samplerate " + ManagedAsio.ManagedAsio.GetSampleRate() + " is supported.");


            ChannelStreamBinding singleBinding = new ChannelStreamBinding("Mono", new InputOutputChannelPack[] { AvailableOutputChannels[channelNum] });


            return new AsioOutputProcessor(new ChannelStreamBinding[] { singleBinding }, bitsPerSample);
        }

        /// <summary>
        /// Unlike the stereo player, both packs share one array within the binding rather than
        /// forming separate left and right arrays.
        /// </summary>
        public static AsioOutputProcessor CreateMonoPlayer(int leftChannel, int rightChannel, short bitsPerSample, int samplesPerSecond)
        {
            if (!IsAudioDriverInitialized)
                throw new NotInitializedException();

            if (samplesPerSecond != ManagedAsio.ManagedAsio.GetSampleRate())
                throw new ApplicationException("For now, only samplerate " + ManagedAsio.ManagedAsio.GetSampleRate() + " is supported.");


            ChannelStreamBinding singleBinding = new ChannelStreamBinding("Mono",
                                                             new InputOutputChannelPack[]
                                                                 {
                                                                     AvailableOutputChannels[leftChannel],
                                                                     AvailableOutputChannels[rightChannel]
                                                                 });


            return new AsioOutputProcessor(new ChannelStreamBinding[] { singleBinding }, bitsPerSample);
        }

        /// <summary>
        /// Channel number is a position in AvailableInputChannels; the returned processor wraps a
        /// single one-pack binding.
        /// </summary>
        public static AsioInputProcessor CreateMonoRecorder(int channelNum, short bitsPerSample, int samplesPerSecond)
        {
            if (!IsAudioDriverInitialized)
                throw new NotInitializedException();

            if (samplesPerSecond != ManagedAsio.ManagedAsio.GetSampleRate())
                throw new ApplicationException("For now, only samplerate " + ManagedAsio.ManagedAsio.GetSampleRate() + " is supported.");

            AsioInputProcessor asioProcessor;

            InputOutputChannelPack[] buff = new InputOutputChannelPack[] { AvailableInputChannels[channelNum] };
            ChannelStreamBinding singleBuffer = new ChannelStreamBinding("Mono", buff);
            asioProcessor = new AsioInputProcessor(new ChannelStreamBinding[] { singleBuffer }, bitsPerSample);


            return asioProcessor;
        }

        /// <summary>
        /// Mirrors CreateStereoPlayer with packs from the input list.
        /// </summary>
        public static AsioInputProcessor CreateStereoRecorder(int leftChannel, int rightChannel, short bitsPerSample, int samplesPerSecond)
        {
            if (!IsAudioDriverInitialized)
                throw new NotInitializedException();

            if (samplesPerSecond != ManagedAsio.ManagedAsio.GetSampleRate())
                throw new ApplicationException("For now, only samplerate " + ManagedAsio.ManagedAsio.GetSampleRate() + " is supported.");

            InputOutputChannelPack leftBuffer = AvailableInputChannels[leftChannel];
            InputOutputChannelPack rightBuffer = AvailableInputChannels[rightChannel];

            ChannelStreamBinding singleBinding = new ChannelStreamBinding("Stereo",
                                                     new InputOutputChannelPack[] { leftBuffer },
                                                     new InputOutputChannelPack[] { rightBuffer }
                                                     );


            return new AsioInputProcessor(new ChannelStreamBinding[] { singleBinding }, bitsPerSample);
        }

        /// <summary>
        /// Has no initialization check. Before the first initialization both lists are empty, so
        /// any index throws.
        /// </summary>
        public static InputOutputChannelPack GetChannelPack(int channelNumber, bool isInput)
        {
            if (isInput)
                return AvailableInputChannels[channelNumber];
            else return AvailableOutputChannels[channelNumber];
        }
        #endregion
        #region Callbacks
        /// <summary>
        /// Runs on the driver's thread. Every output half for this index is zeroed before
        /// subscribers run, so any output channel no subscriber writes sends silence. Subscribers
        /// get the same index and flag. Exceptions are reported rather than let through to the
        /// driver.
        /// </summary>
        private static void BufferSwitchCB(int doubleBufferIndex, bool directProcess)
        {
            try
            {
                foreach (InputOutputChannelPack buff in AvailableOutputChannels)
                {
                    buff.ClearSoundcardBuffer(doubleBufferIndex);
                }
                if (_processBuffer != null) _processBuffer(doubleBufferIndex, directProcess);
                //If not clear the output board, deffective buffers will be outputted.

                if (_supportsOutputReady)
                    ManagedAsio.ManagedAsio.OutputReady();
            }
            catch (Exception ex)
            {
                ExceptionOnAsioDriverOccured(ex);
            }

        }

        static BufferSwitch _processBuffer;

        /// <summary>
        /// Ignores its inputs and returns a default Time.
        /// </summary>
        private static Time BufferSwitchTimeInfoCB(DaldaRa.ManagedAsio.Time timeInfo, int doubleBufferIndex, bool directProcess)
        {
            return new Time();
        }

        /// <summary>
        /// File.WriteAllText overwrites the file, so only the most recent exception report is kept.
        /// </summary>
        private static void ExceptionOnAsioDriverOccured(Exception ex)
        {
            try
            {
                File.WriteAllText(@"c:\Asio Driver Thread Error Report Dont Delete.txt", ex.ToString());
            }
            catch (Exception)
            {
                // A report that cannot be written is dropped, as nothing may escape into the
                // driver's thread.
            }
        }

        /// <summary>
        /// Answers driver queries. SelectorSupported returns 1 for the four listed selectors and 0
        /// for any other value. EngineVersion returns 2. A reset request only signals the restart
        /// thread and returns 1 at once, so the restart work runs off the driver's thread. Unlisted
        /// selectors, and exceptions, give 0.
        /// </summary>
        private static int MessageCB(AsioSelector selector, int value, IntPtr message, ref double opt)
        {
            try
            {
                //from asiosdk (SeeMessage)
                switch (selector)
                {
                    case AsioSelector.SelectorSupported:
                        switch ((AsioSelector)value)
                        {
                            case AsioSelector.SupportsTimeInfo:
                            case AsioSelector.SupportsTimeCode:
                            case AsioSelector.EngineVersion:
                            case AsioSelector.SupportsInputMonitor:
                                return 1;
                        }
                        break;
                    case AsioSelector.EngineVersion:
                        return 2;
                    case AsioSelector.SupportsInputMonitor:
                        return 1;
                    case AsioSelector.ResetRequest:
                        CriticalResetAre.Set();
                        return 1;
                    case AsioSelector.SupportsTimeInfo:
                        return 0;
                }
            }
            catch (Exception ex)
            {
                ExceptionOnAsioDriverOccured(ex);
            }
            return 0;
        }

        /// <summary>
        /// Rate changes from the driver are ignored; the stored buffer length and the packs are not
        /// rebuilt.
        /// </summary>
        private static void SampleRateDidChangeCB(double sRate)
        {
        }

        /// <summary>
        /// Each wake runs Init, CreateBuffers and Start with the channels and callbacks stored by
        /// the last initialization. Their return codes are not checked. An exception is reported
        /// and ends the loop, after which reset requests still set the event but nothing waits on
        /// it.
        /// </summary>
        private static void CriticalDriverRestart()
        {
            try
            {
                while (true)
                {

                    CriticalResetAre.WaitOne();
                    ManagedAsio.ManagedAsio.Init();
                    ManagedAsio.ManagedAsio.CreateBuffers(_availableChannels, _bufferLen, _callback);
                    ManagedAsio.ManagedAsio.Start();
                }
            }
            catch (Exception ex)
            {
                ExceptionOnAsioDriverOccured(ex);
            }
        }


        #endregion

    }

    /// <summary>
    /// One pack per opened channel. It pairs the driver's BufferInfo with a managed byte buffer one
    /// half long, and optionally feeds a meter.
    /// </summary>
    public class InputOutputChannelPack : IEquatable<InputOutputChannelPack>
    {
        private MeterOutput meterOutput;
        private BufferInfo bufferInfo;
        public SampleType SampleType;
        public bool IsEngaged;
        /// <summary>
        /// Length is fixed at construction from BufferHalfByteLength at initialization time.
        /// </summary>
        private byte[] hostBuffer;

        public InputOutputChannelPack(BufferInfo bfInfo, SampleType sampleType, int hostBufferLength)
        {

            hostBuffer = new byte[hostBufferLength];
            this.bufferInfo = bfInfo;
            this.SampleType = sampleType;
            IsEngaged = false;
            meterOutput = null;
        }

        public bool IsInput
        {
            get { return bufferInfo.IsInput; }
        }

        public int ChannelNumber
        {
            get { return bufferInfo.ChannelNum; }
        }

        public byte[] HostBuffer
        {
            get { return hostBuffer; }
        }

        /// <summary>
        /// Input direction: copies the driver's half for this index into the host buffer, then
        /// passes the host buffer to the meter if one exists.
        /// </summary>
        public void FillHostBuffer(int doubleBufferIndex)
        {
            ManagedAsio.ManagedAsio.Copy(bufferInfo.GetBufferPointer(doubleBufferIndex), hostBuffer, 0,
                                              hostBuffer.Length);
            CopyHostBufferToMeter(doubleBufferIndex);
        }

        /// <summary>
        /// Output direction: copies the host buffer into the driver's half, then meters it, so the
        /// meter sees what was sent.
        /// </summary>
        public void FillSoundcardBuffer(int doubleBufferIndex)
        {
            ManagedAsio.ManagedAsio.Copy(hostBuffer, bufferInfo.GetBufferPointer(doubleBufferIndex), 0,
                                              hostBuffer.Length);
            CopyHostBufferToMeter(doubleBufferIndex);
        }

        /// <summary>
        /// The meter gets the whole host buffer and the manager's current samples-per-half; the
        /// doubleBufferIndex argument is not used here.
        /// </summary>
        private void CopyHostBufferToMeter(int doubleBufferIndex)
        {
            if (meterOutput != null)
            {
                meterOutput.WriteToBufferHalf(hostBuffer, 0, AsioAudioManager.SamplesInEachBufferHalf, 1, 4);
            }
        }

        /// <summary>
        /// Zeroes host-buffer-length bytes of the driver's half; the buffer-switch callback calls
        /// this on every output pack.
        /// </summary>
        public void ClearSoundcardBuffer(int doubleBufferIndex)
        {
            ManagedAsio.ManagedAsio.ClearPointerArray(bufferInfo.GetBufferPointer(doubleBufferIndex),
                                                           hostBuffer.Length);
        }

        public void ClearHostBuffer()
        {
            Array.Clear(hostBuffer, 0, hostBuffer.Length);
        }

        /// <summary>
        /// Replaces any earlier meter, so only the latest one returned receives data. The rate
        /// passed matches the 48000 set at initialization.
        /// </summary>
        public MeterOutput GetMeterOutput(int bytesPerSample, int windowLengthSampleCount)
        {
            meterOutput = new MeterOutput();
            meterOutput.SetParameters(bytesPerSample, 48000, AsioAudioManager.SamplesInEachBufferHalf, windowLengthSampleCount);
            return meterOutput;
        }

        /// <summary>
        /// Two packs are equal when direction and channel number match. A null argument throws
        /// NullReferenceException.
        /// </summary>
        public bool Equals(InputOutputChannelPack other)
        {
            return IsInput == other.IsInput && other.ChannelNumber == ChannelNumber;
        }
    }


}
