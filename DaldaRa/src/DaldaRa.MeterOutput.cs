/*
 * A level-measuring sink. The playback side pushes little-endian signed samples into a ring buffer
 * through WriteToBufferHalf, scaled by the volume. A background thread drains them at the rate the
 * audio plays, stores each squared magnitude in a sliding window and tracks the highest and lowest
 * magnitudes. GetRmsValue averages the window, and GetMaxPeak and GetMinPeak return and restart
 * the tracked extremes, so each read covers the samples since the previous one. SetParameters must
 * run while disabled and sizes the ring and window. Enabling wakes the worker, Reset clears state
 * on its next pass, and Dispose ends it.
 */
using System;
using System.Threading;


namespace DaldaRa
{
    public class MeterOutput : IDisposable, IVolumeable
    {
        /// <summary>
        /// The sample rate used to pace the worker until SetParameters replaces it.
        /// </summary>
        private int _sampleRate = 48000;
        private int _bytesPerSample;

        // Internal Buffer Concept:
        // This buffer keeps all anvailable samples that reside in it.
        // I am reading the max peak and rms value in real time from this buffer
        // so that even when the play Stopes the peak remains to some degree
        // until this buffer is filled.
        private byte[] _internalBuffer;
        /// <summary>
        /// _iRead and _iWrite are byte offsets into the ring, and _iAvailableBytesToRead counts
        /// bytes written but not yet read. Only the writer moves _iWrite.
        /// </summary>
        private int _iRead, _iWrite, _iAvailableBytesToRead, _internalBufferLength;
        // Held by the writer and the worker thread while they move _iRead or the count.
        private readonly object _ringLock = new object();
        private int _internalSampleBufferSampleSize;




        /// <summary>
        /// Squared magnitudes of the most recent samples, one per slot, overwritten round-robin at
        /// _indexInWindow. Its length sets how many samples the RMS averages, and storing them as
        /// decimal keeps a long sum of squared 4-byte magnitudes within range.
        /// </summary>
        decimal[] _window;
        Thread _windowUpdaterThread;
        int _indexInWindow;

        /// <summary>
        /// Equal to 2^(8·bytesPerSample), for example 65536 for 2 bytes. Subtracting an unsigned
        /// reading from it gives the magnitude of a negative sample.
        /// </summary>
        int _largestValue;
        /// <summary>
        /// These start at the opposite extremes so any sample replaces them, and each getter puts
        /// them back after a read. A read with no new samples therefore returns int.MinValue or
        /// int.MaxValue.
        /// </summary>
        int _peakValue = int.MinValue;
        int _lowPeakValue = int.MaxValue;
        float _volumeFactor = 1;
        bool _enabled;  //default value is false
        /// <summary>
        /// Wakes the worker from its wait while disabled. It is set by enabling, by Reset and by
        /// Dispose.
        /// </summary>
        AutoResetEvent _enabledAutoRe = new AutoResetEvent(false);

        /// <summary>
        /// Time of the worker's last read, or MinValue until the first write. The worker reads as
        /// many bytes as would have played since then.
        /// </summary>
        DateTime _lastWindowUpdate = DateTime.MinValue;

        bool _requestReset;
        volatile bool _disposed;


        internal MeterOutput()
        {
            // Runs as a low-priority background thread, so it does not keep the process alive.
            _windowUpdaterThread = new Thread(UpdateWindow);
            _windowUpdaterThread.IsBackground = true;
            _windowUpdaterThread.Priority = ThreadPriority.BelowNormal;
            _windowUpdaterThread.Start();
        }





        public int BytesPerSample { get { return _bytesPerSample; } }

        public bool Enabled
        {
            get { return _enabled; }

            // Turning on signals the worker to continue. Turning off takes effect at the worker's
            // next pass, where it then blocks.
            set
            {
                if (_enabled == value)
                {
                    return;
                }

                _enabled = value;
                if (_enabled)
                {
                    _enabledAutoRe.Set();
                }
            }
        }

        public float Volume
        {
            get { return _volumeFactor; }

            // A linear gain from 0 to 1, applied only to the copies in the ring and only when it
            // is below 1.
            set
            {
                if (value < 0 || value > 1)
                {
                    throw new ArgumentException("Invalid Volume value", "value");
                }
                _volumeFactor = value;
            }
        }

        public float DbfsAttenuationVolume
        {
            // A volume of 0.5 reads as about -6.02 dB, and anything at or below 0.00001 (-100 dB)
            // reads as -100. Setting -6 stores 10^(-0.3) ≈ 0.501, and positive values throw.
            get { return _volumeFactor > 0.00001 ? 20 * (float)Math.Log10(_volumeFactor) : -100; }
            set
            {
                if (value > 0)
                {
                    throw new ArgumentException("DbfsAttenuation only accepts negative values.", "value");
                }

                this.Volume = (float)Math.Pow(10, value / 20);
            }
        }





        /// <summary>
        /// Throws while enabled and always stores the rate. If the width, block size or window
        /// length differ, it allocates a zeroed ring of four blocks and a zeroed window, then
        /// raises ParametersChanged. For example, 2 bytes with 1024-sample blocks gives an
        /// 8192-byte ring.
        /// </summary>
        public void SetParameters(int bytesPerSample, int sampleRate, int sendBlockSampleSize, int windowLengthSampleCount)
        {
            if (_enabled)
            {
                throw new InvalidOperationException("Cannot change meter output parameters while it is enabled.");
            }

            _sampleRate = sampleRate;
            if (_bytesPerSample == bytesPerSample && sendBlockSampleSize == _internalSampleBufferSampleSize && _window.Length == windowLengthSampleCount)
            {
                return;
            }


            _bytesPerSample = bytesPerSample;
            _window = new decimal[windowLengthSampleCount];
            _indexInWindow = 0;
            _internalSampleBufferSampleSize = sendBlockSampleSize;
            _internalBufferLength = sendBlockSampleSize * 4 * bytesPerSample;
            _internalBuffer = new byte[_internalBufferLength];
            _largestValue = (int)Math.Pow(2, bytesPerSample * 8);


            if (ParametersChanged != null)
            {
                ParametersChanged(this, EventArgs.Empty);
            }
        }



        /// <summary>
        /// Only flags the request and wakes the worker, which does the clearing; until then the
        /// getters return 0.
        /// </summary>
        public void Reset()
        {
            _requestReset = true;
            _enabledAutoRe.Set();
        }

        public void WriteToBufferHalf(byte[] samples, int offset, int sampleCount)
        {
            this.WriteToBufferHalf(samples, offset, sampleCount, 1, _bytesPerSample);
        }

        /// <summary>
        /// multiplier steps over interleaved frames: with 2, every second sample in the source is
        /// taken.
        /// </summary>
        public void WriteToBufferHalf(byte[] samples, int offset, int sampleCount, int multiplier)
        {
            this.WriteToBufferHalf(samples, offset, sampleCount, multiplier, _bytesPerSample);
        }

        /// <summary>
        /// nonPureLength is the source stride of one sample, and only its last _bytesPerSample
        /// bytes are copied, which are the high-order bytes of a little-endian value. For example,
        /// 4-byte source samples measured as 2 bytes use bytes 2 and 3 of each sample. Returns at
        /// once while disabled.
        /// </summary>
        public void WriteToBufferHalf(byte[] samples, int offset, int sampleCount, int multiplier, int nonPureLength)
        {
            if (!_enabled)
            {
                return;
            }

            // Makes room first, dropping the oldest unread bytes if the new block would overflow
            // the ring.
            lock (_ringLock)
                this.OpenSpaceInInternalBuffer(sampleCount * _bytesPerSample);


            int tmp;
            for (int sampleIndex = 0; sampleIndex < sampleCount; sampleIndex++)
            {
                // A sample never straddles the ring's end, because the ring length is a whole
                // number of samples and _iWrite moves one sample at a time.
                Array.Copy(samples, offset + sampleIndex * nonPureLength * multiplier + (nonPureLength - _bytesPerSample), _internalBuffer, _iWrite, _bytesPerSample);
                // Positive values are scaled directly. Negative ones are measured from 2^(8·n),
                // scaled, and written back in two's complement. For example, with 2 bytes and
                // volume 0.5, bytes 0x00 0xF0 read as 61440; with tmp 65536 the magnitude 4096
                // becomes 2048, giving 63488 = 0x00 0xF8.
                if (_volumeFactor < 1)
                {
                    _sum = 0;
                    if (_internalBuffer[_iWrite + _bytesPerSample - 1] >= 128)
                    {
                        // negative number
                        tmp = 1;
                        for (int i = _iWrite + _bytesPerSample - 1; i >= _iWrite; i--)
                        {
                            _sum = _sum * 256 + _internalBuffer[i];
                            tmp *= 256;
                        }
                        _sum = tmp - (int)((tmp - _sum) * _volumeFactor);
                        for (int i = _iWrite; i < _iWrite + _bytesPerSample; i++)
                        {
                            _internalBuffer[i] = (byte)(_sum % 256);
                            _sum /= 256;
                        }
                    }
                    else
                    {
                        for (int i = _iWrite + _bytesPerSample - 1; i >= _iWrite; i--)
                        {
                            _sum = _sum * 256 + _internalBuffer[i];
                        }
                        _sum = (int)(_volumeFactor * _sum);
                        for (int i = _iWrite; i < _iWrite + _bytesPerSample; i++)
                        {
                            _internalBuffer[i] = (byte)(_sum % 256);
                            _sum /= 256;
                        }
                    }

                }
                _iWrite = (_iWrite + _bytesPerSample) % _internalBufferLength;
            }
            // The new bytes are counted once all are in, under the lock the worker reads with.
            lock (_ringLock)
                _iAvailableBytesToRead += sampleCount * _bytesPerSample;

            // The first write starts the worker's clock, so its first read covers only the time
            // since audio arrived.
            if (_lastWindowUpdate == DateTime.MinValue)
            {
                _lastWindowUpdate = DateTime.Now;
            }
        }

        /// <summary>
        /// The square root of the mean of the window: samples of constant magnitude 1000 give 1000.
        /// Slots not yet filled still count as zeros. Returns 0 while a reset is pending or before
        /// SetParameters.
        /// </summary>
        public int GetRmsValue()
        {
            if (_requestReset || _window == null)
            {
                return 0;
            }

            {
                decimal rms = 0;
                for (int i = 0; i < _window.Length; i++)
                {
                    rms += _window[i];
                }
                return (int)Math.Floor(Math.Sqrt((double)(rms / _window.Length)));
            }
        }

        /// <summary>
        /// Returns the largest magnitude seen since the last call and restarts tracking; with no
        /// samples since then it returns int.MinValue.
        /// </summary>
        public int GetMaxPeak()
        {
            if (_requestReset || _window == null)
            {
                return 0;
            }

            {
                int peak = _peakValue;
                _peakValue = int.MinValue;
                return peak;
            }
        }

        /// <summary>
        /// The counterpart for the smallest magnitude; with no samples since the last call it
        /// returns int.MaxValue.
        /// </summary>
        public int GetMinPeak()
        {
            if (_requestReset || _window == null)
            {
                return 0;
            }

            int lowPeak = _lowPeakValue;
            _lowPeakValue = int.MaxValue;
            return lowPeak;
        }

        public event EventHandler ParametersChanged;




        private int _sum;




        /// <summary>
        /// The worker loop: it handles a pending reset, then sleeps for 512 samples' time in whole
        /// milliseconds, which is 10 ms at 48000 Hz, then blocks while disabled. After that it
        /// reads the bytes that elapsed time would have played, capped by what is buffered, and
        /// folds each sample into the window and the peaks.
        /// </summary>
        private void UpdateWindow()
        {
            while (!_disposed)
            {
                if (_requestReset)
                {
                    // The reset empties the window and the ring pointers, but not the tracked
                    // peaks.
                    Array.Clear(_window, 0, _window.Length);
                    lock (_ringLock)
                        _iRead = _iWrite = _iAvailableBytesToRead = 0;
                    _requestReset = false;
                }

                Thread.Sleep(512000 / _sampleRate);

                // Blocks while disabled; a reset request or Dispose also lets it through.
                while (!_enabled && !_requestReset && !_disposed)
                {
                    _enabledAutoRe.WaitOne();
                }

                if (!_requestReset)
                {
                    double secs = DateTime.Now.Subtract(_lastWindowUpdate).TotalSeconds;
                    // Pacing reads by elapsed time drains the buffered tail at playback speed, so
                    // levels keep showing after writes stop. For example, 10 ms at 48000 Hz with 2
                    // bytes gives 960 bytes.
                    int readSize = (int)(secs * _sampleRate * _bytesPerSample);

                    _lastWindowUpdate = DateTime.Now;
                    if (readSize >= 0)
                    {
                        if (readSize > _iAvailableBytesToRead)
                        {
                            readSize = _iAvailableBytesToRead;
                        }

                        for (int i = 0; i < readSize; )
                        {
                            if (_requestReset)
                            {
                                break;
                            }

                            int sum = 0;
                            lock (_ringLock)
                            {
                                // Bytes the writer has dropped meanwhile are not there to read.
                                if (_iAvailableBytesToRead < _bytesPerSample)
                                {
                                    break;
                                }
                                // Assembles the little-endian value from the highest byte down,
                                // wrapping each index around the ring.
                                for (int j = _bytesPerSample - 1; j >= 0; j--)
                                {
                                    sum = sum * 256 + _internalBuffer[(_iRead + j) % _internalBufferLength];
                                }
                                // Turns a negative sample into its magnitude: for 2 bytes, 0xF000
                                // (61440) becomes 65536 − 61440 = 4096.
                                if (_internalBuffer[(_iRead + _bytesPerSample - 1) % _internalBufferLength] >= 128)
                                {
                                    // negative
                                    sum = _largestValue - sum;
                                }
                                _iAvailableBytesToRead -= _bytesPerSample;
                                _iRead = (_iRead + _bytesPerSample) % _internalBufferLength;
                            }
                            i += _bytesPerSample;


                            // The square overwrites the oldest slot of the window.
                            _window[_indexInWindow] = (decimal)Math.Pow(sum, 2);
                            _indexInWindow = (_indexInWindow + 1) % _window.Length;

                            {
                                if (sum > _peakValue)
                                {
                                    _peakValue = sum;
                                }
                                if (sum < _lowPeakValue)
                                {
                                    _lowPeakValue = sum;
                                }
                            }
                        }
                    }

                }
            }
        }
        int diff;
        /// <summary>
        /// Called under _ringLock. It rejects blocks larger than the whole ring. Otherwise, when
        /// unread bytes plus new bytes exceed the ring, it advances _iRead past the excess. For
        /// example, with a ring of 8192, 7000 unread and 2048 incoming, 856 bytes are dropped.
        /// </summary>
        private void OpenSpaceInInternalBuffer(int byteSize)
        {
            if (byteSize > _internalBufferLength)
            {
                throw new InvalidOperationException("Invalid operation to write more than internal buffer to meter output.");
            }

            diff = byteSize - (_internalBufferLength - _iAvailableBytesToRead);
            if (diff <= 0)
            {
                return;
            }

            _iAvailableBytesToRead -= diff;
            _iRead = (_iRead + diff) % _internalBuffer.Length;
        }




        #region IDisposable Members

        public void Dispose()
        {
            // The worker ends at its next pass; aborting it could take the runtime down with it.
            _disposed = true;
            // Wakes the worker if it is waiting, so it can see _disposed.
            _enabledAutoRe.Set();
        }

        #endregion


    }
}
