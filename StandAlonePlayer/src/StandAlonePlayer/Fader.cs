namespace StandAlonePlayer
{
    using System;
    using System.IO.Ports;
    using System.Threading;

    using DaldaRa;


    /// <summary>
    /// Watches a serial port pin that reports the state of a fader.
    /// </summary>
    public class Fader
    {
        #region Fields

        /// <summary>
        /// The _port.
        /// </summary>
        private readonly SerialPort _port;

        /// <summary>
        /// The _fader status.
        /// </summary>
        private bool _faderStatus;

        /// <summary>
        /// The _latent started.
        /// </summary>
        private bool _latentStarted;

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="Fader"/> class.
        /// </summary>
        /// <param name="faderOnPin">
        /// The fader On Pin.
        /// </param>
        /// <param name="port">
        /// The port.
        /// </param>
        public Fader(FaderOnPin faderOnPin, SerialPort port)
        {
            this._port = port;
            this.FaderOnPin = faderOnPin;
            this._faderStatus = false;
            this._latentStarted = false;
            // The serial port raises PinChanged on a worker thread, so everything below runs off
            // the UI thread.
            port.PinChanged += (sender, args) =>
                {
                    // Only changes on the pin chosen for this fader are acted on: Pin1 is carrier
                    // detect, Pin6 is DSR and Pin7 is CTS.
                    if ((args.EventType == SerialPinChange.CDChanged && this.FaderOnPin == FaderOnPin.Pin1) || 
                        ((args.EventType == SerialPinChange.CtsChanged && this.FaderOnPin == FaderOnPin.Pin7) || 
                        (args.EventType == SerialPinChange.DsrChanged && this.FaderOnPin == FaderOnPin.Pin6)))
                    {
                        this.PinChanged();
                    }
                };
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Gets a value indicating whether open.
        /// </summary>
        public bool Open
        {
            get
            {
                return this._faderStatus;
            }
        }

        /// <summary>
        /// Gets FaderOnPin.
        /// </summary>
        public FaderOnPin FaderOnPin { get; private set; }

        #endregion

        #region Public Events

        /// <summary>
        /// The fader status changd.
        /// </summary>
        public event EventHandler FaderStatusChangd;

        #endregion

        #region Methods

        /// <summary>
        /// The pin changed.
        /// </summary>
        internal void PinChanged()
        {
            // The serial port's thread and the settle callback both come here; one at a time
            // checks and flips the state.
            lock (this)
            {
                // Debounce: a change is taken only when no settle window is running. After the delay
                // the pin is read again, so a state that changed during the window is still picked up.
                if (this._faderStatus != this.GetCurrentFaderStatus() && !this._latentStarted)
                {
                    // The stored state is flipped rather than read back, so it stays a strict
                    // alternation of open and closed.
                    this._faderStatus = !this._faderStatus;
                    this.OnFaderStatusChangd(EventArgs.Empty);
                    this._latentStarted = true;
                    ThreadPool.QueueUserWorkItem(
                        state =>
                            {
                                // The settle time comes from Settings, in milliseconds, as
                                // Thread.Sleep expects.
                                Thread.Sleep(Setting.Settings.DebounceTimeInterval);
                                this._latentStarted = false;
                                this.PinChanged();
                            });
                }
            }
        }

        /// <summary>
        /// The get current fader status.
        /// </summary>
        /// <returns>
        /// The System.Boolean.
        /// </returns>
        /// <exception cref="ArgumentOutOfRangeException">
        /// </exception>
        private bool GetCurrentFaderStatus()
        {
            // This reads the live line level of the configured pin, not the event that was raised.
            switch (this.FaderOnPin)
            {
                case FaderOnPin.Pin1:
                    return this._port.CDHolding;

                case FaderOnPin.Pin6:
                    return this._port.DsrHolding;

                case FaderOnPin.Pin7:
                    return this._port.CtsHolding;

                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// The on fader status changd.
        /// </summary>
        /// <param name="e">
        /// The e.
        /// </param>
        private void OnFaderStatusChangd(EventArgs e)
        {
            EventHandler handler = this.FaderStatusChangd;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        #endregion
    }
}
