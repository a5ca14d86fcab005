/*
 * Hosts one PreviewPlayer per control and binds it to a play/pause button, a progress bar, elapsed
 * and remaining time displays, a level meter and a speed spin edit. Initialize must run before
 * use: it builds the player, optionally with a serial port for a fader, and subscribes to the
 * player's status events. It also joins a 30 ms timer shared by all instances, which polls
 * position and duration into the UI. Dropped data is resolved by whoever handles
 * RequestResolveDragData and then loaded as a file path or a wave stream. Each initialized control
 * is kept in a static list so DisposePlayers can release them all.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.IO;
using PelteLix;
using PlayerUI;
using DaldaRa;
using GeneralUI;
using FilePreparation;
using System.IO.Ports;

namespace StandAlonePlayer
{
    public partial class PreviewPlayerUi : UserControl, IDisposable
    {
        #region Initialize
        public static DependencyProperty TitleProperty =
            DependencyProperty.Register("Title", typeof (string), typeof (PreviewPlayerUi), null);

        /// <summary>
        /// Defaults to true, but the constructor sets it to false, and that change runs the
        /// callback that collapses the close row.
        /// </summary>
        public static DependencyProperty CloseableProperty =
            DependencyProperty.Register("Closeable", typeof (bool), typeof (PreviewPlayerUi),
                                        new PropertyMetadata(true, OnCloseableChanged),
                                        CloseablevalidateValueRequested);

        /// <summary>
        /// Accepts every value.
        /// </summary>
        private static bool CloseablevalidateValueRequested(object value)
        {
            return true;
        }

        public string Title
        {
            get { return (string) GetValue(TitleProperty); }
            set { SetValue(TitleProperty, value); }
        }

        public bool Closeable
        {
            get { return (bool) GetValue(CloseableProperty); }
            set { SetValue(CloseableProperty, value); }
        }

        private static void OnCloseableChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            PreviewPlayerUi ui = (PreviewPlayerUi) d;
            bool val = (bool) e.NewValue;

            if (val)
            {
                ui._rwClose.Height = new GridLength(1, GridUnitType.Auto);
                ui._rwCloseLine.Height = new GridLength(2);
            }
            else
            {
                ui._rwClose.Height = new GridLength(0);
                ui._rwCloseLine.Height = new GridLength(0);
            }
        }

        private bool _disposed = false;
        /// <summary>
        /// Every control whose Initialize reached the end without an exception; entries are removed
        /// in Dispose and used by DisposePlayers.
        /// </summary>
        private static readonly List<PreviewPlayerUi> Players = new List<PreviewPlayerUi>();

        #region GlobalUIRefreshTimer

        public static DispatcherTimer GlobalUiRefreshTimer { get; private set; }

        /// <summary>
        /// The static constructor starts the single timer before any instance exists. Instances
        /// only add and remove Tick handlers, so the timer keeps running even when nothing is
        /// subscribed.
        /// </summary>
        static PreviewPlayerUi()
        {
            GlobalUiRefreshTimer = new DispatcherTimer() {Interval = TimeSpan.FromMilliseconds(30)};
            GlobalUiRefreshTimer.Start();
        }

        #endregion

        public PreviewPlayer PreviewPlayer { get; set; }

        #region RequestResolveDragData

        public event EventHandler<RequestResolveDragDataEventArgs> RequestResolveDragData;

        /// <summary>
        /// Handlers fill ResolvedPath or WavStream on the passed args. With no handler both stay
        /// empty, and every drag is refused.
        /// </summary>
        public void OnRequestResolveDragData(RequestResolveDragDataEventArgs e)
        {
            EventHandler<RequestResolveDragDataEventArgs> handler = RequestResolveDragData;
            if (handler != null) handler(this, e);
        }

        #endregion

        public PreviewPlayerUi()
        {
            InitializeComponent();
            Closeable = false;
        }

        /// <summary>
        /// A null comport builds a player without serial control. Otherwise the port is passed to
        /// the player first, then opened, and RTS handshaking is set after opening. Any exception
        /// is shown in a message box and the remaining steps are skipped, so the control is then
        /// neither subscribed to the timer nor listed in Players.
        /// </summary>
        public void Initialize(PlaybackDeviceType playbackDeviceType, FaderOnPin faderOnPin, string comport)
        {
            try
            {

                if (comport == null)
                {
                    PreviewPlayer = new PreviewPlayer(playbackDeviceType);
                }
                else
                {
                    var serialPort = new SerialPort(comport);
                    PreviewPlayer = new PreviewPlayer(playbackDeviceType, faderOnPin, serialPort);
                    serialPort.Open();
                    serialPort.Handshake = Handshake.RequestToSend;
                    


                }
                
                PreviewPlayer.StatusChanged += PreviewPlayer_StatusChanged;
                PreviewPlayer.LoadStatusChanged += PreviewPlayer_LoadStatusChanged;
                _meter.Initialize(PreviewPlayer.LeftMeterOutput, PreviewPlayer.RightMeterOutput);

                GlobalUiRefreshTimer.Tick += GlobalUiRefreshTimer_Tick;
                Players.Add(this);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }

        }

        public void Initialize(FaderOnPin faderOnPin, string comport)
        {
            Initialize(Setting.Settings.PlaybackDeviceType, faderOnPin, comport);

        }

        public void Initialize()
        {
            Initialize(Setting.Settings.PlaybackDeviceType);

        }

        /// <summary>
        /// Fills the missing arguments from the shared Setting. When UseFaderPort is false, the
        /// comport passed on is null, which selects the player without a serial port.
        /// </summary>
        public void Initialize(PlaybackDeviceType playbackDeviceType)
        {
            Initialize(playbackDeviceType, Setting.Settings.FaderOnPin,
                Setting.Settings.UseFaderPort ? Setting.Settings.ComPort : null);

        }
        #endregion

        #region Event Handling

        /// <summary>
        /// Runs every 30 ms on the dispatcher. While paused with the mouse over the progress bar,
        /// the time displays show the hovered position instead of the play position. For example,
        /// hovering at 1:00 of a 3:00 track shows 1:00 elapsed and 2:00 remaining.
        /// </summary>
        void GlobalUiRefreshTimer_Tick(object sender, EventArgs e)
        {
            _ucrMainProgressBar.Duration = PreviewPlayer.Duration;
            _ucrMainProgressBar.Position = PreviewPlayer.Position;

            if (PreviewPlayer.IsLoaded)
            {
                _tvElapsed.TurnedOn = true;
                _tvRemaining.TurnedOn = true;
                _usPlayButton.IsEnabled = true;
                if (PreviewPlayer.IsPlaying)
                {
                    _tvElapsed.Duration = PreviewPlayer.Position;
                    _tvRemaining.Duration = PreviewPlayer.Duration - PreviewPlayer.Position;
                }
                else if (!_ucrMainProgressBar.IsMouseOver)
                {
                    _tvElapsed.Duration = PreviewPlayer.Position;
                    _tvRemaining.Duration = PreviewPlayer.Duration - PreviewPlayer.Position;
                }
                else
                {
                    _tvElapsed.Duration = _ucrMainProgressBar.MousePositionDuration;
                    _tvRemaining.Duration = _ucrMainProgressBar.Duration - _ucrMainProgressBar.MousePositionDuration;
                }
            }
            else
            {
                _usPlayButton.IsEnabled = false;
                _tvElapsed.TurnedOn = false;
                _tvRemaining.TurnedOn = false;
            }

            // Animatable is off while playing and on otherwise, including when nothing is loaded.
            if (PreviewPlayer.IsPlaying)
            {
                _tvElapsed.Animatable = false;
                _tvRemaining.Animatable = false;
            }
            else
            {
                _tvElapsed.Animatable = true;
                _tvRemaining.Animatable = true;
            }
        }

        /// <summary>
        /// The update is queued on this control's dispatcher, so the event can be raised from any
        /// thread. An unknown status throws inside that queued action.
        /// </summary>
        void PreviewPlayer_StatusChanged(object sender, StatusChangedEventArgs e)
        {
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                switch (e.CurrentStatus)
                {
                    // Stopped, Paused and Done all show the play button as paused.
                    case AudioUnitStatus.Stopped:
                        _usPlayButton.PlayState = PlayPauseState.Paused;
                        break;
                    case AudioUnitStatus.Paused:
                    case AudioUnitStatus.Done:
                        _usPlayButton.PlayState = PlayPauseState.Paused;
                        break;
                    case AudioUnitStatus.Playing:
                        _usPlayButton.PlayState = PlayPauseState.Playing;
                        break;
                    // Recording leaves the button unchanged.
                    case AudioUnitStatus.Recording:
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }));
        }

        private void _usPlayButton_PlayRequested(object sender, RoutedEventArgs e)
        {
            PreviewPlayer.Play();
        }

        private void _usPlayButton_PauseRequested(object sender, RoutedEventArgs e)
        {
            PreviewPlayer.Pause();
        }

        /// <summary>
        /// Seeking works by the progress bar raising a requested position, which is written
        /// straight to the player.
        /// </summary>
        private void _ucrMainProgressBar_PositionChangeRequested(object sender, PositionRoutedEventArgs e)
        {
            PreviewPlayer.Position = e.Position;
        }

        #region DragHandling

        #region Drag And Drop Audio File Handling

        /// <summary>
        /// Drag enter and drag over resolve the data again on every call and allow a copy only if a
        /// path or a wave stream was produced.
        /// </summary>
        private void UserControl_PreviewDragEnter_1(object sender, DragEventArgs e)
        {
            RequestResolveDragDataEventArgs drgResArgs = new RequestResolveDragDataEventArgs(e.Data);
            OnRequestResolveDragData(drgResArgs);
            e.Effects = (String.IsNullOrEmpty(drgResArgs.ResolvedPath) && drgResArgs.WavStream == null)
                            ? DragDropEffects.None
                            : DragDropEffects.Copy;
            e.Handled = true;
        }

        private void UserControl_PreviewDragOver_1(object sender, DragEventArgs e)
        {
            RequestResolveDragDataEventArgs drgResArgs = new RequestResolveDragDataEventArgs(e.Data);
            OnRequestResolveDragData(drgResArgs);
            e.Effects = (String.IsNullOrEmpty(drgResArgs.ResolvedPath) && drgResArgs.WavStream == null)
                            ? DragDropEffects.None
                            : DragDropEffects.Copy;
            e.Handled = true;
        }

        /// <summary>
        /// A resolved path takes precedence over a wave stream when both are set. If neither is
        /// set, the drop does nothing.
        /// </summary>
        private void UserControl_PreviewDrop_1(object sender, DragEventArgs e)
        {
            RequestResolveDragDataEventArgs drgResArgs = new RequestResolveDragDataEventArgs(e.Data);
            OnRequestResolveDragData(drgResArgs);

            if (!String.IsNullOrEmpty(drgResArgs.ResolvedPath))
            {
                PreviewPlayer.Load(drgResArgs.ResolvedPath);
            }
            else if (drgResArgs.WavStream != null)
            {
                PreviewPlayer.LoadWaveStream(drgResArgs.WavStream);
            }
        }

        #endregion

        #endregion

        #region PreviewPlayer event handling

        /// <summary>
        /// Unlike StatusChanged, this handler updates the controls directly, without going through
        /// the dispatcher. After a load, the button shows Paused and the progress bar is enabled
        /// with the new duration.
        /// </summary>
        private void PreviewPlayer_LoadStatusChanged(object sender, EventArgs e)
        {
            _usPlayButton.PlayState = PreviewPlayer.IsLoaded ? PlayPauseState.Paused : PlayPauseState.NotLoaded;
            _ucrMainProgressBar.IsEnabled = PreviewPlayer.IsLoaded;
            _ucrMainProgressBar.Duration = PreviewPlayer.Duration;
        }

        #endregion

        #endregion

        /// <summary>
        /// Stop is a pause followed by a seek to zero; any exception from either call is ignored.
        /// </summary>
        private void _btnStop_Clicked(object sender, RoutedEventArgs e)
        {
            try
            {
                PreviewPlayer.Pause();
                PreviewPlayer.Position = TimeSpan.Zero;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// The spin edit's new value is passed to the player as its speed.
        /// </summary>
        private void _spinEdit_ValueChanging(object sender, SpinValueRoutedEventArgs e)
        {
            PreviewPlayer.SetSpeed(e.NewValue);
        }

        /// <summary>
        /// Looks for an XML file with the same name beside the loaded file, so C:\Music\a.mp3
        /// becomes C:\Music\a.xml. If building the path or loading the file fails, xmlInfo stays
        /// null and the format info is still shown.
        /// </summary>
        private void _btnInfo_Clicked(object sender, RoutedEventArgs e)
        {
            FilePreparation.FilePreparationManager.FileItemExtraInfo.XMLInfo xmlInfo = null;
            try
            {
                string ext = Path.GetExtension(PreviewPlayer.LoadedUri);
                string newurl = PreviewPlayer.LoadedUri.Remove(PreviewPlayer.LoadedUri.Length - ext.Length, ext.Length);
                newurl += ".xml";
                xmlInfo = FilePreparation.FilePreparationManager.FileItemExtraInfo.XMLInfo.Load(newurl);
            }
            catch (Exception)
            {
            }
            GeneralUI.FileInfo.ShowInfo(PreviewPlayer.MediaFormatInfo, xmlInfo);
        }

        /// <summary>
        /// Opens a separate, fixed-size 800 by 600 window for the loaded file, centered on screen
        /// and shown modelessly.
        /// </summary>
        private void _btnWaveForm_Clicked(object sender, RoutedEventArgs e)
        {
            AdvancePreview wd = new AdvancePreview();
            wd.ResizeMode = ResizeMode.NoResize;
            wd.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            wd.Width = 800;
            wd.Height = 600;
            wd.Initialize(PreviewPlayer.LoadedUri);
            wd.Show();
        }

        #region Disposable

        /// <summary>
        /// Iterates over a copy because each Dispose removes the control from Players.
        /// </summary>
        public static void DisposePlayers()
        {
            Players.ToList().ForEach(ui => ui.Dispose());
        }

        /// <summary>
        /// The finalizer path only marks the object disposed. The player, the timer handler and the
        /// list entry are released in the disposing branch reached from Dispose(). A control still
        /// listed in Players stays referenced by that static list.
        /// </summary>
        ~PreviewPlayerUi()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The _disposed flag makes repeated calls harmless.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    GlobalUiRefreshTimer.Tick -= GlobalUiRefreshTimer_Tick;
                    PreviewPlayer.Dispose();
                    Players.Remove(this);
                }
                _disposed = true;
            }
        }

        #endregion

        #region Close

        /// <summary>
        /// Bubbles up so a containing element can react to the close button. This control does not
        /// close or dispose itself.
        /// </summary>
        public static readonly RoutedEvent CloseRequestedEvent =
            EventManager.RegisterRoutedEvent("CloseRequested", RoutingStrategy.Bubble, typeof (RoutedEventHandler),
                                             typeof (PreviewPlayerUi));

        public event RoutedEventHandler CloseRequested
        {
            add { AddHandler(CloseRequestedEvent, value); }
            remove { RemoveHandler(CloseRequestedEvent, value); }
        }

        private void _removebtn_Clicked(object sender, RoutedEventArgs e)
        {
            RaiseEvent(new RoutedEventArgs(CloseRequestedEvent, this));

        }
        #endregion

      
    }
}
