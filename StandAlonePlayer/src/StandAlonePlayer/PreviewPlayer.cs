namespace StandAlonePlayer
{
    using System;
    using System.IO;
    using System.IO.Ports;

    using DaldaRa;

    /// <summary>
    /// Plays audio files or wave streams, optionally controlled by a fader.
    /// </summary>
    public class PreviewPlayer : IDisposable
    {
        #region Fields

        /// <summary>
        /// The _underlying player.
        /// </summary>
        private readonly DaldaRa.Player _underlyingPlayer;

        /// <summary>
        /// The _is loaded.
        /// </summary>
        private bool _isLoaded;

        /// <summary>
        /// The _loaded uri.
        /// </summary>
        private string _loadedUri;

        /// <summary>
        /// The _fader.
        /// </summary>
        private readonly Fader _fader;

        /// <summary>
        /// The _disposed.
        /// </summary>
        private bool _disposed;

        #endregion

        #region Public Properties

        /// <summary>
        /// Gets a value indicating whether is playing.
        /// </summary>
        public bool IsPlaying
        {
            get
            {
                // Locking on this shares one monitor with Play, Pause and the fader handler; it is
                // re-entrant on the same thread.
                lock (this)
                {
                    return this._underlyingPlayer.Status == AudioUnitStatus.Playing;
                }
            }
        }

        /// <summary>
        /// Gets Duration.
        /// </summary>
        public TimeSpan Duration
        {
            get
            {
                return this._underlyingPlayer.MediaDuration;
            }
        }

        /// <summary>
        /// Gets or sets Position.
        /// </summary>
        public TimeSpan Position
        {
            get
            {
                return this._underlyingPlayer.GetPositionDuration();
            }

            set
            {
                this._underlyingPlayer.Seek(value);
            }
        }

        /// <summary>
        /// Gets LeftMeterOutput.
        /// </summary>
        public MeterOutput LeftMeterOutput
        {
            get
            {
                return this._underlyingPlayer.LeftMeter;
            }
        }

        /// <summary>
        /// Gets RightMeterOutput.
        /// </summary>
        public MeterOutput RightMeterOutput
        {
            get
            {
                return this._underlyingPlayer.RightMeter;
            }
        }

        /// <summary>
        /// Gets LoadedUri.
        /// </summary>
        public string LoadedUri
        {
            get
            {
                return this._loadedUri;
            }

            private set
            {
                this._loadedUri = value;
                this.OnLoadedUriChanged();
            }
        }

        /// <summary>
        /// Gets a value indicating whether is loaded.
        /// </summary>
        public bool IsLoaded
        {
            get
            {
                lock (this)
                {
                    return this._isLoaded;
                }
            }

            private set
            {
                // The event is raised while the lock is held, so handlers run inside the lock and
                // block other threads that call the player.
                lock (this)
                {
                    this._isLoaded = value;
                    this.OnLoadStatusChanged();
                }
            }
        }

        /// <summary>
        /// Gets MediaFormatInfo.
        /// </summary>
        public IMediaFormatInfo MediaFormatInfo { get; private set; }

        #endregion

        #region Public Events

        /// <summary>
        /// The status changed.
        /// </summary>
        public event EventHandler<StatusChangedEventArgs> StatusChanged
        {
            add
            {
                // Subscriptions go straight to the underlying player, so the sender is that
                // player, not this object.
                this._underlyingPlayer.StatusChanged += value;
            }

            remove
            {
                this._underlyingPlayer.StatusChanged -= value;
            }
        }

        /// <summary>
        /// The loaded uri changed.
        /// </summary>
        public event EventHandler LoadedUriChanged;

        /// <summary>
        /// The load status changed.
        /// </summary>
        public event EventHandler LoadStatusChanged;

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="PreviewPlayer"/> class.
        /// </summary>
        /// <param name="deviceType">
        /// The device type.
        /// </param>
        public PreviewPlayer(PlaybackDeviceType deviceType)
            : this(deviceType, FaderOnPin.Pin7, null)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="PreviewPlayer"/> class.
        /// </summary>
        /// <param name="deviceType">
        /// The device type.
        /// </param>
        /// <param name="faderOnPin">
        /// The fader On Pin.
        /// </param>
        /// <param name="serialPort">
        /// The serial Port.
        /// </param>
        public PreviewPlayer(PlaybackDeviceType deviceType, FaderOnPin faderOnPin, SerialPort serialPort)
        {
            if (serialPort != null)
            {
                this._fader = new Fader(faderOnPin, serialPort);
                // The fader event arrives on a thread-pool or serial-port thread. Play and Pause
                // run there, not on the UI thread.
                this._fader.FaderStatusChangd += (sender, args) =>
                    {
                        lock (this)
                        {
                            // The fader starts playback only when media is loaded and not already
                            // playing, and pauses it only when playing, so repeated events do
                            // nothing.
                            if (this._fader.Open && !this.IsPlaying && this.IsLoaded)
                            {
                                this.Play();
                            }
                            else if (!this._fader.Open && this.IsPlaying && this.IsLoaded)
                            {
                                this.Pause();
                            }
                        }
                    };
            }

            // Both players take the same two arguments, 32768 and 48.
            this._underlyingPlayer = deviceType == PlaybackDeviceType.DirectSound
                                         ? (Player)new DirectSoundPlayer(32768, 48)
                                         : new WMPlayer(32768, 48);
            // The LoadedUri and IsLoaded setters raise their events even during construction,
            // before anyone could subscribe.
            this.LoadedUri = string.Empty;
            this.IsLoaded = false;
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// The unload.
        /// </summary>
        /// <returns>
        /// The System.Boolean.
        /// </returns>
        public bool Unload()
        {
            lock (this)
            {
                // With nothing loaded, the method returns false and no events are raised.
                if (this._underlyingPlayer.CurrentPlayingItem != null)
                {
                    this._underlyingPlayer.Load(null);
                    this.LoadedUri = string.Empty;
                    this.IsLoaded = false;
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// The load.
        /// </summary>
        /// <param name="uri">
        /// The uri.
        /// </param>
        /// <returns>
        /// The System.Boolean.
        /// </returns>
        public bool Load(string uri)
        {
            lock (this)
            {
                // The extension without its leading dot picks the parser, so "a.wav" gives "wav".
                // A uri with no extension, or an extension with no parser, is refused.
                IMediaParser parser = MediaParserProvider.GetParser(Path.GetExtension(uri).TrimStart('.'));
                if (parser != null && parser.OpenMedia(new MediaUri(uri)))
                {
                    var playItem = new PlayItem(parser.WavSampleStream, parser.WavSampleStreamFormat);
                    bool isSucess = this._underlyingPlayer.Load(playItem);
                    // MediaFormatInfo is replaced even when the player's Load fails, while
                    // LoadedUri and IsLoaded keep their old values.
                    this.MediaFormatInfo = parser.MediaFormat;
                    if (isSucess)
                    {
                        this.LoadedUri = uri;
                        this.IsLoaded = true;
                    }

                    return isSucess;
                }

                return false;
            }
        }

        /// <summary>
        /// The load wave stream.
        /// </summary>
        /// <param name="wavStream">
        /// The wav Stream.
        /// </param>
        /// <returns>
        /// The System.Boolean.
        /// </returns>
        public bool LoadWaveStream(Stream wavStream)
        {
            lock (this)
            {
                var parser = new WavParser();
                if (parser.OpenMedia(wavStream))
                {
                    var playItem = new PlayItem(parser.WavSampleStream, parser.WavSampleStreamFormat);
                    bool isSucess = this._underlyingPlayer.Load(playItem);
                    this.MediaFormatInfo = parser.MediaFormat;
                    if (isSucess)
                    {
                        // A stream has no uri, so LoadedUri is cleared to mark that this media was
                        // not loaded from a path.
                        this.LoadedUri = string.Empty;
                        this.IsLoaded = true;
                    }

                    return isSucess;
                }

                return false;
            }
        }

        /// <summary>
        /// The play.
        /// </summary>
        /// <returns>
        /// The System.Boolean.
        /// </returns>
        public bool Play()
        {
            lock (this)
            {
                // Play needs a current item; on a player that is already playing, it returns false
                // and does nothing.
                if (!this.IsPlaying && this._underlyingPlayer.CurrentPlayingItem != null)
                {
                    this._underlyingPlayer.Play();
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// The pause.
        /// </summary>
        /// <returns>
        /// The System.Boolean.
        /// </returns>
        public bool Pause()
        {
            lock (this)
            {
                if (this.IsPlaying && this._underlyingPlayer.CurrentPlayingItem != null)
                {
                    this._underlyingPlayer.Pause();
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// The stop.
        /// </summary>
        /// <returns>
        /// The System.Boolean.
        /// </returns>
        public bool Stop()
        {
            lock (this)
            {
                if (this.IsPlaying && this._underlyingPlayer.CurrentPlayingItem != null)
                {
                    // Stop does nothing while paused, because it needs the player to be playing.
                    this._underlyingPlayer.Stop(false);
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// The set speed.
        /// </summary>
        /// <param name="value">
        /// The value.
        /// </param>
        /// <returns>
        /// The System.Boolean.
        /// </returns>
        public bool SetSpeed(float value)
        {
            try
            {
                // Speed is given as a percentage, so 100 is normal speed (1.0) and 50 is half
                // speed (0.5).
                this._underlyingPlayer.Speed = value / 100.0f;
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        #endregion

        #region Methods

        /// <summary>
        /// The on load status changed.
        /// </summary>
        public void OnLoadStatusChanged()
        {
            EventHandler handler = this.LoadStatusChanged;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// The on loaded uri changed.
        /// </summary>
        private void OnLoadedUriChanged()
        {
            EventHandler handler = this.LoadedUriChanged;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        #endregion

        #region IDisposable Members

        /// <summary>
        /// The dispose.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The dispose.
        /// </summary>
        /// <param name="disposing">
        /// The disposing.
        /// </param>
        protected virtual void Dispose(bool disposing)
        {
            if (!this._disposed)
            {
                // Only the managed player is released. The finalizer path does nothing, and the
                // fader and serial port are not disposed here.
                if (disposing)
                {
                    this._underlyingPlayer.Dispose();
                }
            }

            this._disposed = true;
        }

        /// <summary>
        /// Finalizes an instance of the <see cref="PreviewPlayer"/> class.
        /// </summary>
        ~PreviewPlayer()
        {
            this.Dispose(false);
        }
        #endregion
    }
}
