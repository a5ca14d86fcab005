/*
 * Shows an audio waveform as one or two stacked WaveFormSingleChannel lanes plus a row of time
 * labels, driven by a zoom level and a scroll position. Initialize keeps the format and streams,
 * builds the lanes, sets Duration and loads the whole track. After that, any change to Zoom or
 * Position calls RefreshList, which reads per-channel max and min values on a pool thread and
 * hands them to the lanes on the UI thread. Wheel turns over a lane or over the scroll bar go
 * through waveFormSingleChannel_Scrolled, which steps Zoom by one and moves Position toward the
 * pointer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using DaldaRa;

namespace PelteLix
{
    public partial class WaveForm : UserControl
    {
        #region Constructor

        /// <summary>
        /// Builds eleven star columns: a half-width one at each end and nine full ones between,
        /// with a label in a Viewbox in each of columns 1 to 9. The stars total 10, so label i is
        /// centred at (i+1)/10 of the width, which is the fraction GetDividedTime uses for index
        /// i+1 of 11.
        /// </summary>
        public WaveForm()
        {
            InitializeComponent();
            ColumnDefinition columnDefinition = new ColumnDefinition();
            columnDefinition.Width = new GridLength(0.5, GridUnitType.Star);
            _grdTimeLabels.ColumnDefinitions.Add(columnDefinition);
            for (int i = 0; i < 9; i++)
            {
                columnDefinition = new ColumnDefinition();
                columnDefinition.Width = new GridLength(1d, GridUnitType.Star);
                _grdTimeLabels.ColumnDefinitions.Add(columnDefinition);
                Viewbox viewBox = new Viewbox();
                _grdTimeLabels.Children.Add(viewBox);
                Label label = new Label();
                viewBox.Child = label;
                _labels.Add(label);
                Grid.SetColumn(viewBox, i + 1);
                label.Style = (System.Windows.Style)FindResource("labelsStyle");
                label.Content = "0";
            }
            columnDefinition = new ColumnDefinition();
            columnDefinition.Width = new GridLength(0.5, GridUnitType.Star);
            _grdTimeLabels.ColumnDefinitions.Add(columnDefinition);
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Upper limit for wheel zooming; it starts at 10, and each RefreshList call recomputes it
        /// from the second stream's length.
        /// </summary>
        private int _maxZoom = 10;
        /// <summary>
        /// Both the increment in RefreshList and the comparison in its dispatched callback run on
        /// the UI thread, so the counter needs no locking.
        /// </summary>
        private int _loadCount;

        private List<Label> _labels = new List<Label>();

        public WaveFormSingleChannel[] WaveFormSingleChannels { get; private set; }

        #region Duration Dependency Property

        /// <summary>
        /// Only this class holds the key, so outside code can read Duration but not set it. Its
        /// zero default makes the Zoom and Position callbacks skip loading until Initialize has
        /// run.
        /// </summary>
        private readonly static DependencyPropertyKey DurationPropertyKey =
            DependencyProperty.RegisterReadOnly("Duration", typeof(TimeSpan), typeof(WaveForm),
                new PropertyMetadata(TimeSpan.Zero, new PropertyChangedCallback(OnDurationChanged)),
                new ValidateValueCallback(DurationvalidateValueRequested));

        public readonly static DependencyProperty DurationProperty = DurationPropertyKey.DependencyProperty;

        public TimeSpan Duration
        {
            get
            {
                return (TimeSpan)GetValue(DurationProperty);
            }
            private set
            {
                SetValue(DurationPropertyKey, value);
            }
        }


        private static void OnDurationChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
        }

        private static bool DurationvalidateValueRequested(object value)
        {
            return true;
        }
        #endregion

        #region Zoom Dependency Property

        public static DependencyProperty ZoomProperty = DependencyProperty.Register(
            "Zoom", typeof(int), typeof(WaveForm), new PropertyMetadata(1, new PropertyChangedCallback(OnZoomChanged)),
            new ValidateValueCallback(ZoomvalidateValueRequested));

        public int Zoom
        {
            get
            {
                return (int)GetValue(ZoomProperty);
            }
            set
            {
                SetValue(ZoomProperty, value);
            }
        }

        private static void OnZoomChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            WaveForm obj = (WaveForm)d;
            int newValue = (int)e.NewValue;
            // Duration is still zero before Initialize, so this guard keeps RefreshList from
            // reading streams that haven't been set yet.
            if (Math.Abs(obj.Duration.TotalMilliseconds) > 0.0001)
                obj.RefreshList(newValue, obj.Position);

            // Worked numbers: Zoom 3 gives a ViewportSize of 1/(3−1) = 0.5, and Zoom 5 gives 0.25.
            // At Zoom 1 or below, a very large size is used instead of 1/0.
            if (obj.Zoom <= 1)
                obj._scbPosition.ViewportSize = 10000000;
            else
                obj._scbPosition.ViewportSize = 1d / (obj.Zoom - 1d);
        }

        private static bool ZoomvalidateValueRequested(object value)
        {
            return true;
        }
        #endregion

        #region Position Dependency Property

        public static DependencyProperty PositionProperty = DependencyProperty.Register(
            "Position", typeof(double), typeof(WaveForm), new PropertyMetadata(0d, new PropertyChangedCallback(OnPositionChanged)),
            new ValidateValueCallback(PositionvalidateValueRequested));

        public double Position
        {
            get
            {
                return (double)GetValue(PositionProperty);
            }
            set
            {
                SetValue(PositionProperty, value);
            }
        }

        private static void OnPositionChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            WaveForm obj = (WaveForm)d;
            double newValue = (double)e.NewValue;
            if (Math.Abs(obj.Duration.TotalMilliseconds) > 0.0001)
                obj.RefreshList(obj.Zoom, newValue);
        }

        private static bool PositionvalidateValueRequested(object value)
        {
            return true;
        }
        #endregion

        #region GridLineBrush Dependency Property

        public static DependencyProperty GridLineBrushProperty = DependencyProperty.Register(
            "GridLineBrush", typeof(Brush), typeof(WaveForm),
            new PropertyMetadata(new SolidColorBrush(Colors.Red), new PropertyChangedCallback(OnGridLineBrushChanged)),
            new ValidateValueCallback(GridLineBrushvalidateValueRequested));

        public Brush GridLineBrush
        {
            get
            {
                return (Brush)GetValue(GridLineBrushProperty);
            }
            set
            {
                SetValue(GridLineBrushProperty, value);
            }
        }

        private static void OnGridLineBrushChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            WaveForm obj = (WaveForm)d;
            Brush newValue = (Brush)e.NewValue;
            // Lanes exist only after Initialize; until then the brush is just stored, and
            // Initialize copies it to each new lane.
            if (obj.WaveFormSingleChannels != null)
                foreach (var item in obj.WaveFormSingleChannels)
                {
                    item.GridLineBrush = newValue;
                }
        }

        private static bool GridLineBrushvalidateValueRequested(object value)
        {
            return true;
        }
        #endregion
        #endregion

        #region Initialize Method

        /// <summary>
        /// Adds children to _grChannels, so it has to run on the UI thread. The second stream is
        /// the one RefreshList and the wheel handler read; the first is only stored.
        /// </summary>
        public void Initialize(WaveFormatInfo waveFromat, Stream waveSampleStream, Stream spkSampleStream)
        {
            _waveSampleStream = waveSampleStream;
            _spkSampleStream = spkSampleStream;
            _waveFromat = waveFromat;
            switch (waveFromat.Channels)
            {
                case Channels.Mono:

                    var waveformSingleChannel = new WaveFormSingleChannel();
                    _grChannels.Children.Add(waveformSingleChannel);
                    WaveFormSingleChannels = new[] { waveformSingleChannel };
                    break;

                case Channels.Stereo:

                    var leftWaveformSingleChannel = new WaveFormSingleChannel();
                    var rightWaveformSingleChannel = new WaveFormSingleChannel();

                    var horizonLine = new Border();
                    LinearGradientBrush gradientBrush = new LinearGradientBrush();
                    gradientBrush.StartPoint = new Point(0.5, 0);
                    gradientBrush.EndPoint = new Point(0.5, 1);
                    gradientBrush.GradientStops.Add(
                        new GradientStop(Color.FromArgb(255, 76, 76, 76), 0.3));
                    horizonLine.Background = gradientBrush;

                    var row = new RowDefinition();
                    row.Height = new GridLength(1, GridUnitType.Star);
                    _grChannels.RowDefinitions.Add(row);

                    row = new RowDefinition();
                    row.Height = new GridLength(5, GridUnitType.Pixel);
                    _grChannels.RowDefinitions.Add(row);

                    row = new RowDefinition();
                    row.Height = new GridLength(1, GridUnitType.Star);
                    _grChannels.RowDefinitions.Add(row);

                    _grChannels.Children.Add(leftWaveformSingleChannel);
                    _grChannels.Children.Add(horizonLine);
                    _grChannels.Children.Add(rightWaveformSingleChannel);

                    Grid.SetRow(horizonLine, 1);
                    Grid.SetRow(rightWaveformSingleChannel, 2);

                    WaveFormSingleChannels = new[] { leftWaveformSingleChannel, rightWaveformSingleChannel };
                    break;
            }

            foreach (var waveFormSingleChannel in WaveFormSingleChannels)
            {
                // OnGridLineBrushChanged pushes the brush only when it changes, so new lanes need
                // the current value copied here.
                waveFormSingleChannel.GridLineBrush = GridLineBrush;
                waveFormSingleChannel.Scrolled += new EventHandler<ScrolledEventArgs>(waveFormSingleChannel_Scrolled);
            }
            Duration = _waveFromat.Duration;
            // Loads directly at zoom 1 and position 0, because setting the properties to their
            // current values would raise no change.
            RefreshList(1, 0);
        }
        #endregion

        #region Private Methods
        private void RefreshList(int zoom, double position)
        {
            IList<IList<short>> max = new List<IList<short>>();
            IList<IList<short>> min = new List<IList<short>>();
            for (int i = 0; i < (int)_waveFromat.Channels; i++)
            {
                max.Add(new List<short>());
                min.Add(new List<short>());

            }
            // Worked numbers: an 8,000,000-byte stream with a Channels value of 2 gives 8,000,000
            // / (1000 × 2 × 4) = 1000. The decimal result is truncated to an int.
            _maxZoom = (int)(_spkSampleStream.Length / (1000 * (int)_waveFromat.Channels * (decimal)4));
            // Only the newest load's callback clears this text, because older ones return first,
            // so it stays until the newest load finishes.
            _txbLoading.Text = "  Loading . . . ";
            // Only the newest load reaches the lanes, whichever pool thread ends last.
            int load = ++_loadCount;
            ThreadPool.QueueUserWorkItem(
                state =>
                {
                    // Runs off the UI thread, so it uses only captured locals and fields and never
                    // the dependency properties.
                    global::WaveForm.WaveForm.GetSpkData(_spkSampleStream, (short)_waveFromat.Channels, zoom, position, max, min);
                    Dispatcher.BeginInvoke(new System.Action(() =>
                      {
                          if (load != _loadCount)
                              return;
                          for (int j = 0; j < (int)_waveFromat.Channels; j++)
                          {
                              // Each 16-bit value is scaled by short.MaxValue: 32767 becomes 1.0,
                              // 16384 about 0.5 and −32768 about −1.00003. A new WaveFormData each
                              // time makes the lane's change callback fire.
                              WaveFormSingleChannels[j].WaveFormDatas = new WaveFormData(
                                    max[j].Select((o) => o / (double)short.MaxValue).ToList(),
                                    min[j].Select((o) => o / (double)short.MaxValue).ToList());
                          }
                          // Reads the Zoom and Position properties, not the zoom and position this
                          // load was queued with. Any later change that reaches RefreshList bumps
                          // _loadCount, which makes this callback return early.
                          RefreshTimeLabels();
                          _txbLoading.Text = "";
                      }), null);
                });
        }

        private void RefreshTimeLabels()
        {
            for (int i = 0; i < _labels.Count; i++)
            {
                _labels[i].Content = TimeSpanToStr(GetDividedTime(Zoom, Position, Duration, i + 1, _labels.Count + 2));
            }
        }

        /// <summary>
        /// The visible range runs from start = position × (D − D/zoom) to start + D/zoom. Worked
        /// numbers: D = 90 s, zoom 3 and position 0.5 give a view of 30 s that starts at 30 s and
        /// ends at 60 s. With count 11, index 1 is 30 + (30/10) × 1 = 33 s.
        /// </summary>
        private static TimeSpan GetDividedTime(int zoom, double position, TimeSpan duration, int index, int count)
        {
            var start = TimeSpan.FromMilliseconds(position * (duration.TotalMilliseconds - (duration.TotalMilliseconds / zoom)));
            var finish = TimeSpan.FromMilliseconds(start.TotalMilliseconds + duration.TotalMilliseconds / zoom);
            if (index == 0)
                return start;
            if (index == count - 1)
                return finish;
            return TimeSpan.FromMilliseconds((finish - start).TotalMilliseconds / (count - 1) * index) + start;
        }
        /// <summary>
        /// Formats as three-digit minutes, two-digit seconds and one digit of tenths, so 65.432 s
        /// gives 001:05.4. Minutes keep counting past 59.
        /// </summary>
        private string TimeSpanToStr(TimeSpan duration)
        {
            return ((int)duration.TotalMinutes).ToString("000") + ":" + duration.Seconds.ToString("00") + "." + (duration.Milliseconds / 100).ToString();
        }

        /// <summary>
        /// Walks up the visual tree recursively and returns the first ancestor whose type is
        /// exactly parentType, so subclasses don't match. It returns null at the root or on
        /// reaching a WaveFormSingleChannel, which is checked first.
        /// </summary>
        private static DependencyObject FindParent(DependencyObject obj, Type parentType)
        {
            DependencyObject parant = VisualTreeHelper.GetParent(obj);
            if (parant == null)
                return null;
            if (parant.GetType() == typeof(WaveFormSingleChannel))
                return null;
            if (parant.GetType() == parentType)
                return parant;
            return FindParent(parant, parentType);
        }

        #endregion

        private void UserControl_MouseWheel(object sender, MouseWheelEventArgs e)
        {
        }

        private void _scbPosition_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            Point mousePosition = e.MouseDevice.GetPosition(_scbPosition);
            double pos = mousePosition.X / _scbPosition.ActualWidth;
            waveFormSingleChannel_Scrolled(this, new ScrolledEventArgs(pos, e.Delta));
        }

        /// <summary>
        /// Receives the wheel events of every lane and of the scroll bar. One notch changes Zoom by
        /// exactly one in the direction of Delta, whatever its size; at the limits nothing changes.
        /// </summary>
        void waveFormSingleChannel_Scrolled(object sender, ScrolledEventArgs e)
        {
            // Before Initialize there is nothing to zoom.
            if (_spkSampleStream == null)
                return;
            int newZoom = Zoom;
            newZoom += (e.Delta > 0 ? 1 : -1);
            if (newZoom <= _maxZoom && newZoom >= 1)
            {
                // This reads the old Zoom and Position, so it must come before either changes.
                // With a pointer position of 0.6 and a new Zoom of 4 the new Position is 0.6 - 1/8
                // = 0.475.
                double pointerPosition = global::WaveForm.WaveForm.GetSpkDataPosition(_spkSampleStream.Length, (short)_waveFromat.Channels, Zoom, Position, e.Position);
                // The clamp matters near the edges: a pointer at 0.05 with a new Zoom of 4 gives
                // 0.05 − 0.125 = −0.075, which becomes 0.
                Position = Math.Max(0, Math.Min(1, pointerPosition - (1d / (newZoom * 2))));
                // Setting Position first queues a load at the old zoom, and setting Zoom queues
                // another at the new one; _loadCount lets only the second one through. If the
                // clamp leaves Position unchanged, only the Zoom load runs.
                Zoom = newZoom;
            }
        }
        #region Fields

        private Stream _waveSampleStream;

        private Stream _spkSampleStream;

        private WaveFormatInfo _waveFromat;

        private double _position;

        #endregion
    }
}
