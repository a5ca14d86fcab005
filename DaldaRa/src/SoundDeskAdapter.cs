using System;
using System.Windows.Forms;
using System.ComponentModel;
using System.IO.Ports;
using System.Collections.Generic;
using System.Threading;

namespace DaldaRa
{
    /// <summary>
    /// Represents a generic adapter device for performing operation within and between audio units.
    /// </summary>
    public class SoundDeskAdapter
    {
        AudioUnit[] _units;
        /// <summary>
        /// One entry per bound pin; each pin appears at most once as a key.
        /// </summary>
        readonly Dictionary<FaderOnPin, Pin> _pins = new Dictionary<FaderOnPin, Pin>(10);
        SerialPort _port;
        readonly ISynchronizeInvoke _eventSynchronizer;
        /// <summary>
        /// Debounce wait in milliseconds, used as the one-shot delay of each Pin timer.
        /// </summary>
        int _debounceTimeInterval = 50; // ms
        /// <summary>
        /// Number of consecutive stable reads required before a pin level is accepted.
        /// </summary>
        int _readAttempOnEachPin = 20;

        /// <summary>
        /// Initializes an instance of the SoundDeskAdapter class.
        /// </summary>
        /// <param name="unitPinBindings">An array of FaderOnPin that is parallel to the units array represating the units binded to the pins.</param>
        /// <param name="eventSynchronizer">An ISynchronizeInvoke to synchronize FaderOpened and FaderClosed events with a thread. Should not be null.</param>
        /// <param name="units">Units to attach to the adapter.</param>
        public SoundDeskAdapter(FaderOnPin[] unitPinBindings, ISynchronizeInvoke eventSynchronizer, params AudioUnit[] units)
        {
            this._eventSynchronizer = eventSynchronizer;
            this._units = units;

            // Binding i is paired with units[i]. A repeated pin makes Dictionary.Add throw, and
            // fewer units than bindings throws on indexing. Every pin starts as Play on open and
            // Pause on close.
            for (int i = 0; i < unitPinBindings.Length; i++)
                _pins.Add(unitPinBindings[i], new Pin(units[i], unitPinBindings[i], this, FaderAction.Play, FaderAction.Pause));
        }

        /// <summary>
        /// Initializes an instance of the SoundDeskAdapter class.
        /// </summary>
        /// <param name="unitPinBindings">An array of FaderOnPin that is parallel to the units array represating the units binded to the pins.</param>
        /// <param name="units">Units to attach to the adapter.</param>
        public SoundDeskAdapter(FaderOnPin[] unitPinBindings, params AudioUnit[] units)
            : this(unitPinBindings, null, units)
        {
        }

        /// <summary>
        /// Gets or sets time interval of debounse effect of hardware while reporting faders' states.
        /// </summary>
        public int DebounceTimeInterval
        {
            get { return _debounceTimeInterval; }
            set { _debounceTimeInterval = value; }
        }

        /// <summary>
        /// Gets or sets number of attemps on reading a pin of serial port in each pin changed event to avoid noisy electric flows.
        /// </summary>
        public int ReadAttempOnEachPin
        {
            get
            {
                return _readAttempOnEachPin;
            }
            set
            {
                _readAttempOnEachPin = value;
            }
        }

        /// <summary>
        /// Gets a SerialPort object in which serial pins are handled.
        /// </summary>
        public SerialPort Port { get { return _port; } }

        /// <summary>
        /// Gets an array of FaderOnPin that is parallel to the units array represating the units binded to the pins.
        /// </summary>
        public FaderOnPin[] UnitPinBindings
        {
            get
            {
                FaderOnPin[] p = new FaderOnPin[_pins.Count];
                _pins.Keys.CopyTo(p, 0);
                return p;
            }
        }

        /// <summary>
        /// Gets a serial pins' events' synchronizer of the adapter.
        /// </summary>
        public ISynchronizeInvoke EventSynchronizer
        {
            get { return this._eventSynchronizer; }
        }

        /// <summary>
        /// Gets the units attached to the adapter.
        /// </summary>
        public AudioUnit[] AttachedUnits
        {
            get
            {
                return this._units;
            }
        }

        /// <summary>
        /// Gets port number.
        /// </summary>
        public int PortNumber
        {
            get
            {
                // Takes the digits after the three-letter prefix: "COM3" gives 3.
                return int.Parse(_port.PortName.Substring(3));
            }
        }

        void PerformAction(FaderAction action, AudioUnit unit)
        {
            // Blocks the pin thread while BeginCritical is in effect, so no fader action reaches a
            // unit until EndCritical.
            _criticalWaitHandle.WaitOne();

            // Without a synchronizer the action runs on the serial port's event thread; otherwise
            // it is queued and this method does not wait.
            if (_eventSynchronizer == null)
                PerformActionInternal(action, unit);
            else BeginInvokeDelegateOnEventSynchronizer(new PeformActionDelegate(PerformActionInternal), new object[] { action, unit });
        }

        void PerformActionInternal(FaderAction action, AudioUnit unit)
        {
            switch (action)
            {
                case FaderAction.None:
                    break;

                case FaderAction.Play:
                    unit.SetStatus(AudioUnitStatus.Playing);
                    break;

                case FaderAction.Stop:
                    unit.SetStatus(AudioUnitStatus.Stopped);
                    break;

                case FaderAction.Record:
                    unit.SetStatus(AudioUnitStatus.Recording);
                    break;

                case FaderAction.Pause:
                    // Pause only changes a unit that is playing or recording; other states are
                    // left alone.
                    if (unit.Status == AudioUnitStatus.Playing || unit.Status == AudioUnitStatus.Recording)
                        unit.SetStatus(AudioUnitStatus.Paused);
                    break;

                case FaderAction.Next:
                    // Next and PauseOnNext apply only to Player units that have a next item; other
                    // units are ignored.
                    Player player = unit as Player;
                    if (player != null && player.HasNextItem)
                        player.Next(false);
                    break;

                case FaderAction.PauseOnNext:
                    Player pausingPlayer = unit as Player;
                    // PauseOnNext differs from Next only by passing true.
                    if (pausingPlayer != null && pausingPlayer.HasNextItem)
                        pausingPlayer.Next(true);
                    break;
            }
        }

        private delegate void PeformActionDelegate(FaderAction action, AudioUnit unit);

        /// <summary>
        /// Invokes a delegate on the sync thread where the event synchronizer object was created on
        /// </summary>
        /// <param name="del">A Delegate to a method that takes parameters of the same number and type that are contained in the args parameter.</param>
        /// <param name="parameters">An array of objects to pass as arguments the given delegate. Can be null.</param>
        protected void InvokeDelegateOnEventSynchronizer(Delegate del, params object[] parameters)
        {
            try
            {
                // Invoke waits until the delegate has run on the synchronizer's thread.
                _eventSynchronizer.Invoke(del, parameters);
            }
            catch (ObjectDisposedException)
            {
                // Because user should execute a BeginInvoke within a try-finally block to make dispose 
                // resources gracefully in the middle of the invoking. Just ignore it :)
            }
            catch (InvalidOperationException ex)
            {
                // Because user should execute a BeginInvoke within a try-finally block to make dispose 
                // resources gracefully in the middle of the invoking. Just ignore it :)
                if (ex.Message.IndexOf("handle", StringComparison.OrdinalIgnoreCase) == -1)
                    throw;
            }
        }

        /// <summary>
        /// Asynchronously invokes a delegate on the sync thread where the event synchronizer object was created on
        /// </summary>
        /// <param name="del">A Delegate to a method that takes parameters of the same number and type that are contained in the args parameter.</param>
        /// <param name="parameters">An array of objects to pass as arguments the given delegate. Can be null.</param>
        protected void BeginInvokeDelegateOnEventSynchronizer(Delegate del, params object[] parameters)
        {
            try
            {
                _eventSynchronizer.BeginInvoke(del, parameters);
            }
            catch (ObjectDisposedException)
            {
                // Because user should execute a BeginInvoke within a try-finally block to make dispose 
                // resources gracefully in the middle of the invoking. Just ignore it :)
            }
            catch (InvalidOperationException ex)
            {
                // Because user should execute a BeginInvoke within a try-finally block to make dispose 
                // resources gracefully in the middle of the invoking. Just ignore it :)
                if (ex.Message.IndexOf("handle", StringComparison.OrdinalIgnoreCase) == -1)
                    throw;
            }
        }

        /// <summary>
        /// The unit action depends on Enabled, but the Opened or Closed event is raised even for a
        /// disabled pin.
        /// </summary>
        void FaderChanged(Pin pin, bool isOpen)
        {
            if (isOpen)
            {
                if (pin.Enabled)
                    PerformAction(pin.OpenAction, pin.AttachedUnit);

                OnFaderOpened(pin.FaderPin);
            }
            else
            {
                if (pin.Enabled)
                    PerformAction(pin.CloseAction, pin.AttachedUnit);

                OnFaderClosed(pin.FaderPin);
            }
        }

        /// <summary>
        /// Gets an action to be performed on closing a fader.
        /// </summary>
        /// <param name="pin">A pin in which the fader is on.</param>
        public FaderAction GetCloseAction(FaderOnPin pin)
        {
            return _pins[pin].CloseAction;
        }

        /// <summary>
        /// Gets an action to be performed on opening a fader.
        /// </summary>
        /// <param name="pin">A pin in which the fader is on.</param>
        public FaderAction GetOpenAction(FaderOnPin pin)
        {
            return _pins[pin].OpenAction;
        }

        /// <summary>
        /// Gets whether if a fader on a pin is enabled or not.
        /// </summary>
        /// <param name="pin">A pin in which the fader is on.</param>
        public bool GetEnabled(FaderOnPin pin)
        {
            return _pins[pin].Enabled;
        }

        /// <summary>
        /// Sets an action to perform when a fader on a pin is closed.
        /// </summary>
        /// <param name="pin">A pin in which the fader is on.</param>
        /// <param name="action">A FaderAction object indicating the action to perform.</param>
        public void SetCloseAction(FaderOnPin pin, FaderAction action)
        {
            _pins[pin].CloseAction = action;
        }

        /// <summary>
        /// Sets an action to perform when a fader on a pin is opened.
        /// </summary>
        /// <param name="pin">A pin in which the fader is on.</param>
        /// <param name="action">A FaderAction object indicating the action to perform.</param>
        public void SetOpenAction(FaderOnPin pin, FaderAction action) {
            _pins[pin].OpenAction = action;
        }

        /// <summary>
        /// Sets whether if a fader on a pin is enabled or disabled.
        /// </summary>
        /// <param name="pin">A pin in which the fader is on.</param>
        /// <param name="enabled">If true, enables the fader. Disables otherwise.</param>
        public void SetEnabled(FaderOnPin pin, bool enabled)
        {
            _pins[pin].Enabled = enabled;
        }

        /// <summary>
        /// Starts signalled, so PerformAction does not wait until BeginCritical is called.
        /// </summary>
        readonly ManualResetEvent _criticalWaitHandle = new ManualResetEvent(true);

        /// <summary>
        /// Begins a part of code whom is wanted to be executed in uninterruptable critical mode.
        /// Calling this method will cause other threads to wait until after calling EndCritical() method.
        /// </summary>
        /// <remarks>Please use this method with caution. Because it will cause the adapter to wait until performing a task on
        /// an audio unit</remarks>
        public void BeginCritical()
        {
            _criticalWaitHandle.Reset();
        }

        /// <summary>
        /// Ends a part of code whom is wanted to be executed in uninterruptable critical mode.
        /// Calling this method will cause other threads to continue after been waited for last call of BeginCritical() method.
        /// </summary>
        public void EndCritical()
        {
            _criticalWaitHandle.Set();
        }

        /// <summary>
        /// Attaches a serial port to the adapter.
        /// </summary>
        /// <param name="port">A SerialPort object to be attached. Port might be in open or close state but for best performance please do not pass open ports.</param>
        /// <returns>true if successfull; false otherwise.</returns>
        public bool Initialize(SerialPort port)
        {
            try
            {
                // Attaching disables every fader; each one has to be enabled again with SetEnabled
                // before it acts on a unit.
                SetAllFadersDisabled();

                _port = port;

                // The handler is added on every call; initializing twice with the same port
                // subscribes it twice.
                port.PinChanged += new SerialPinChangedEventHandler(port_PinChanged);
                port.Handshake = Handshake.RequestToSend;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Attaches a serial port to the adapter.
        /// </summary>
        /// <param name="portNumber">Port number in COM#.</param>
        /// <returns>True if successfull; false otherwise.</returns>
        public bool Initialize(int portNumber)
        {
            try
            {
                SerialPort port = new SerialPort("COM" + portNumber);
                // The port is opened before attaching, so a port that fails to open makes this
                // return false.
                port.Open();
                return Initialize(port);
            }
            catch
            {
                return false;
            }
        }


        /// <summary>
        /// Gets whether if a fader on a pin is open ( DC current is flowing 0V through the fader ).
        /// </summary>
        /// <param name="pin">A pin in which the fader is on.</param>
        /// <remarks><para>RS232 is consisted of two lines of RX and TX and
        /// each is consisted of many more lines that actually doing the whole work.
        /// one of these lines so called "pin" or "wire" is where the faders are connected to.
        /// thus DC current flows through only if the fader is closed.</para>
        /// </remarks>
        public bool IsFaderOpen(FaderOnPin pin)
        {
            if (!_port.IsOpen)
                throw new ApplicationException("Adapter port is not yet opened");

            switch (pin)
            {
                case FaderOnPin.CD:
                    // An open fader is reported when the line is not held, so every result is
                    // inverted.
                    return !_port.CDHolding;
                case FaderOnPin.DSR:
                    return !_port.DsrHolding;
                case FaderOnPin.CTS:
                    return !_port.CtsHolding;
            }
            // A pin value outside the three handled lines reports closed.
            return false;
        }

        /// <summary>
        /// Attempts to open an open an attached serial port.
        /// </summary>
        /// <returns>True if opening was successful; false otherwise.</returns>
        public bool OpenPort()
        {
            try
            {
                _port.Open();
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Attempts to close an attached serial port.
        /// </summary>
        /// <returns>True if operation was successful; false otherwise.</returns>
        public bool ClosePort()
        {
            try
            {
                _port.Close();
                return true;
            }
            catch
            {
                return false;
            }
        }


        /// <summary>
        /// Sets enabled field to false for all faders available on the adapter.
        /// </summary>
        public void SetAllFadersDisabled()
        {
            foreach (Pin pin in _pins.Values)
                pin.Enabled = false;
        }

        /// <summary>
        /// Changes attached units up to new units. This would not cause a restart event on any of the units. This is
        /// usefull when you want to replace units to avoid interruption with sound flows such as switching board
        /// when a system crashed. Number of element units of new array should be the same or more than
        /// old one. If it's more, only elements from the start of array to last element with the same index numbers to old
        /// array, would be set to attached units. Note that actual types of elements in the new array should match with the
        /// counterparts in the old array. This must be because of passing units to each others.
        /// </summary>
        /// <param name="newAudioUnits">New array of units.</param>
        public void AttachNewAudioUnits(AudioUnit[] newAudioUnits)
        {
            // Needs at least one new unit per bound pin; extra units are stored but attached to no
            // pin.
            if (_pins.Count > newAudioUnits.Length)
                throw new ArgumentException("Invalid length of newAudioUnits array.", "newAudioUnits");

            this._units = newAudioUnits;

            int i = 0;
            // Units are assigned in the dictionary's enumeration order of pins.
            foreach (Pin p in _pins.Values)
                p.AttachedUnit = _units[i++];
        }

        volatile bool imBusy;
        bool pinReadResult;
        bool pinReadTempResult;

        /// <summary>
        /// PinChanged Event handler for the serial port
        /// </summary>
        void port_PinChanged(object sender, SerialPinChangedEventArgs e)
        {
            // Changes that arrive while an earlier change is still being read are dropped, not
            // queued.
            if (imBusy) return; // skip if we're busy .. we'll miss some events. such as some of Open events, when closing one or vice versa. But in adaposes, that's not very important

            imBusy = true;
            if (e.EventType == SerialPinChange.CDChanged && _pins.ContainsKey(FaderOnPin.CD))
            {
                pinReadTempResult = pinReadResult = !_port.CDHolding;

                // Accepts a level only after ReadAttempOnEachPin reads in a row agree; any change
                // resets the count. With 20, a line that keeps flickering keeps this loop running.
                for (int i = 0; i < _readAttempOnEachPin; i++)
                {
                    pinReadTempResult = !_port.CDHolding;
                    if (pinReadTempResult != pinReadResult)
                    {
                        pinReadResult = pinReadTempResult;
                        i = 0;
                    }
                }

                // The accepted level goes to the pin, which applies the debounce interval before
                // reporting again.
                _pins[FaderOnPin.CD].FaderChanged(pinReadResult);
            }

            if (e.EventType == SerialPinChange.DsrChanged && _pins.ContainsKey(FaderOnPin.DSR))
            {
                pinReadTempResult = pinReadResult = !_port.DsrHolding;

                for (int i = 0; i < _readAttempOnEachPin; i++)
                {
                    pinReadTempResult = !_port.DsrHolding;
                    if (pinReadTempResult != pinReadResult)
                    {
                        pinReadResult = pinReadTempResult;
                        i = 0;
                    }
                }

                _pins[FaderOnPin.DSR].FaderChanged(pinReadResult);
            }

            if (e.EventType == SerialPinChange.CtsChanged && _pins.ContainsKey(FaderOnPin.CTS))
            {
                pinReadTempResult = pinReadResult = !_port.CtsHolding;

                for (int i = 0; i < _readAttempOnEachPin; i++)
                {
                    pinReadTempResult = !_port.CtsHolding;
                    if (pinReadTempResult != pinReadResult)
                    {
                        pinReadResult = pinReadTempResult;
                        i = 0;
                    }
                }

                _pins[FaderOnPin.CTS].FaderChanged(pinReadResult);
            }
            imBusy = false;
        }


        private class Pin
        {
            readonly SoundDeskAdapter adapter;
            readonly FaderOnPin pin;
            readonly System.Threading.Timer timer;

            /// <summary>
            /// True from a reported change until the debounce timer fires; changes in between are
            /// ignored.
            /// </summary>
            bool isDisabledForDebounce;
            public bool? lastReported;

            public Pin(AudioUnit attachedUnit, FaderOnPin pin, SoundDeskAdapter adapter, FaderAction openAction, FaderAction closeAction)
            {
                this.AttachedUnit = attachedUnit;
                this.adapter = adapter;
                this.OpenAction = openAction;
                this.CloseAction = closeAction;
                this.pin = pin;
                // Created stopped; it is only started as a one-shot in FaderChanged.
                timer = new System.Threading.Timer(new System.Threading.TimerCallback(Callback), null, System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
            }

            public bool? LastReported { get { return lastReported; } }

            public FaderOnPin FaderPin { get { return pin; } }
            public void FaderChanged(bool isOpen)
            {
                if (isDisabledForDebounce)
                    return;

                isDisabledForDebounce = true;
                // One-shot timer: after the interval Callback re-reads the real level, so a change
                // during the quiet period is not lost.
                timer.Change(adapter._debounceTimeInterval, System.Threading.Timeout.Infinite);

                IssueFader(isOpen);
            }

            /// <summary>
            /// Runs on a thread-pool thread, so it can report at the same time as the serial port's
            /// event thread.
            /// </summary>
            public void Callback(object dummy)
            {
                isDisabledForDebounce = false;
                // A port closed within the interval has no level to read.
                if (!adapter._port.IsOpen)
                    return;
                // Reports only if the level differs from the last report, since IssueFader filters
                // repeats.
                IssueFader(adapter.IsFaderOpen(pin));
            }

            void IssueFader(bool isOpen)
            {
                // The first call always reports, because lastReported has no value yet.
                if (isOpen != lastReported.GetValueOrDefault() || !lastReported.HasValue)
                {
                    lastReported = isOpen;
                    adapter.FaderChanged(this, isOpen);
                }
            }

            public FaderAction OpenAction;
            public FaderAction CloseAction;
            public bool Enabled;
            public AudioUnit AttachedUnit;
        }

        FaderChangedHandler FaderOpenedHandler;
        /// <summary>
        /// Occurs when a fader on a pin is opend. Attention: The event would be fired on in adapter object's sync thread if there is any, using the event synchronizer passed for constructor, or else raises on the thread it was changed on, which would be this serial port.
        /// </summary>
        /// <remarks>This event probably occurs on a different thread thus using BeginInvoke to avoid any synchronizing problems is recommended.</remarks>
        public event FaderChangedHandler FaderOpened
        {
            add
            {
                // Lock-free subscribe, the same retry pattern as PositionNotificationHandle.
                FaderChangedHandler prevHandler, currentHandler = this.FaderOpenedHandler;
                do
                {
                    prevHandler = currentHandler;
                    FaderChangedHandler newHandler = (FaderChangedHandler)Delegate.Combine(prevHandler, value);
                    currentHandler = System.Threading.Interlocked.CompareExchange(ref this.FaderOpenedHandler, newHandler, prevHandler);
                } while (currentHandler != prevHandler);
            }
            remove
            {
                FaderChangedHandler prevHandler, currentHandler = this.FaderOpenedHandler;
                do
                {
                    prevHandler = currentHandler;
                    FaderChangedHandler newHandler = (FaderChangedHandler)Delegate.Remove(prevHandler, value);
                    currentHandler = System.Threading.Interlocked.CompareExchange(ref this.FaderOpenedHandler, newHandler, prevHandler);
                } while (currentHandler != prevHandler);
            }
        }

        FaderChangedHandler FaderClosedHandler;
        /// <summary>
        /// Occurs when a fader on a pin is closed. Attention: The event would be fired on in adapter object's sync thread if there is any, using the event synchronizer passed for constructor, or else raises on the thread it was changed on, which would be this serial port.
        /// </summary>
        /// <remarks>This event probably occurs on a different thread thus using BeginInvoke to avoid any synchronizing problems is recommended.</remarks>
        public event FaderChangedHandler FaderClosed
        {
            add
            {
                // Same lock-free retry for FaderClosed.
                FaderChangedHandler prevHandler, currentHandler = this.FaderClosedHandler;
                do
                {
                    prevHandler = currentHandler;
                    FaderChangedHandler newHandler = (FaderChangedHandler)Delegate.Combine(prevHandler, value);
                    currentHandler = System.Threading.Interlocked.CompareExchange(ref this.FaderClosedHandler, newHandler, prevHandler);
                } while (currentHandler != prevHandler);
            }
            remove
            {
                FaderChangedHandler prevHandler, currentHandler = this.FaderClosedHandler;
                do
                {
                    prevHandler = currentHandler;
                    FaderChangedHandler newHandler = (FaderChangedHandler)Delegate.Remove(prevHandler, value);
                    currentHandler = System.Threading.Interlocked.CompareExchange(ref this.FaderClosedHandler, newHandler, prevHandler);
                } while (currentHandler != prevHandler);
            }
        }

        /// <summary>
        /// Raises FaderOpenedHandler event
        /// </summary>
        /// <param name="pin"></param>
        protected void OnFaderOpened(FaderOnPin pin)
        {
            FaderChangedHandler handler = FaderOpenedHandler;
            if (handler != null)
            {
                // Without a synchronizer subscribers run on the serial port or timer thread that
                // saw the change.
                if (_eventSynchronizer == null)
                    handler(this, new FaderChangedEventArgs(pin));
                else BeginInvokeDelegateOnEventSynchronizer(new MethodInvoker(delegate
                {
                    // Queued, not waited for: the serial port's thread must not wait on the
                    // synchronizer's thread, which may be closing the port. The subscribers of
                    // the moment the change was seen are called.
                    handler(this, new FaderChangedEventArgs(pin));
                }));
            }
        }

        /// <summary>
        /// Raises FaderClosedHandler event
        /// </summary>
        /// <param name="pin"></param>
        protected void OnFaderClosed(FaderOnPin pin)
        {
            FaderChangedHandler handler = FaderClosedHandler;
            if (handler != null)
            {
                if (_eventSynchronizer == null)
                    handler(this, new FaderChangedEventArgs(pin));
                else BeginInvokeDelegateOnEventSynchronizer(new MethodInvoker(delegate
                {
                    // Queued as in OnFaderOpened.
                    handler(this, new FaderChangedEventArgs(pin));
                }));
            }
        }
    }


    /// <summary>
    /// Contains event data given by a fader changed event.
    /// </summary>
    public class FaderChangedEventArgs : EventArgs
    {
        readonly FaderOnPin _pin;
        
        /// <summary>
        /// Gets pin on which the fader is attached
        /// </summary>
        public FaderOnPin Pin { get { return _pin; } }

        internal FaderChangedEventArgs(FaderOnPin pin)
        {
            _pin = pin;
        }
    }
}
