/*
 * Draws a playback bar whose grid columns are sized from Duration, MarkIn, MarkOut and Position,
 * and turns clicks and hovers on the data area into times. Each of the MarkIn, MarkOut, Position
 * and Duration change callbacks ends in RefreshUi. RefreshUi clamps the position between the
 * marks, then either resets to a plain one-part layout or sizes the before-mark, data and
 * after-mark columns and the used and free parts of the data. MarkIn is a time from the start,
 * while MarkOut is a length measured back from the end. A click does not set Position; it raises
 * the bubbling PositionChangeRequested event with the clicked time, and hovering writes the
 * pointed-at time to MousePositionDuration.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace PelteLix
{
    /// <summary>
    /// Carries the requested time of a PositionChangeRequested event; Position can only be set
    /// through the constructor.
    /// </summary>
    public class PositionRoutedEventArgs : RoutedEventArgs
    {
        private TimeSpan position;
        public PositionRoutedEventArgs(RoutedEvent routedEvent, object source, TimeSpan position)
            : base(routedEvent, source)
        {
            this.Position = position;
        }
        public TimeSpan Position { get => position; private set => position = value; }
    }

    /// <summary>
    /// Interaction logic for ProgressBar.xaml
    /// </summary>
    public partial class ProgressBar : UserControl
    {
        //.............Dependency Properties..............//

        public static DependencyProperty MousePositionDurationProperty = DependencyProperty.Register("MousePositionDuration", typeof(TimeSpan),
            typeof(ProgressBar), new PropertyMetadata(TimeSpan.Zero,
            new PropertyChangedCallback(OnMousePositionDurationChanged)), new ValidateValueCallback(MousePositionDurationvalidateValueRequested));

        public TimeSpan MousePositionDuration
        {
            get { return (TimeSpan)GetValue(MousePositionDurationProperty); }
            set { SetValue(MousePositionDurationProperty, value); }
        }

        private static void OnMousePositionDurationChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
        }

        //..............Functions & Events...........//..

        private static bool MousePositionDurationvalidateValueRequested(object value)
        {
            return true;
        }

        //.....

        public static DependencyProperty MarkOutProperty = DependencyProperty.Register("MarkOut", typeof(TimeSpan),
                    typeof(ProgressBar), new PropertyMetadata(TimeSpan.FromMilliseconds(0),
                    new PropertyChangedCallback(OnMarkOutChanged)));

        public TimeSpan MarkOut
        {
            get { return (TimeSpan)GetValue(MarkOutProperty); }

            set { SetValue(MarkOutProperty, value); }
        }

        private static void OnMarkOutChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ProgressBar progressBar = (ProgressBar)d;
            // Passes the incoming MarkOut with the stored MarkIn to SetMarks, which redraws with
            // the current Position.
            progressBar.SetMarks(progressBar.MarkIn, (TimeSpan)e.NewValue);
        }



        //.....

        public static DependencyProperty MarkInProperty = DependencyProperty.Register("MarkIn", typeof(TimeSpan),
                    typeof(ProgressBar), new PropertyMetadata(TimeSpan.FromMilliseconds(0),
                    new PropertyChangedCallback(OnMarkInChanged)));

        public TimeSpan MarkIn
        {
            get { return (TimeSpan)GetValue(MarkInProperty); }

            set { SetValue(MarkInProperty, value); }
        }

        private static void OnMarkInChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ProgressBar progressBar = (ProgressBar)d;
            progressBar.SetMarks((TimeSpan)e.NewValue, progressBar.MarkOut);
        }

        //.....

        public static DependencyProperty PositionProperty = DependencyProperty.Register("Position", typeof(TimeSpan),
                    typeof(ProgressBar), new PropertyMetadata(TimeSpan.FromMilliseconds(0),
                    new PropertyChangedCallback(OnPositionChanged)));

        public TimeSpan Position
        {
            get { return (TimeSpan)GetValue(PositionProperty); }

            set { SetValue(PositionProperty, value); }
        }

        private static void OnPositionChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ProgressBar progressBar = (ProgressBar)d;

            // A position past Duration is drawn as zero, but only the drawing changes: the
            // Position property keeps the value that was set.
            if (progressBar.Duration < (TimeSpan)e.NewValue)
            {
                progressBar.SetPosition(TimeSpan.Zero);
            }
            else
            {
                progressBar.SetPosition((TimeSpan)e.NewValue);
            }
        }

        //.....

        public static DependencyProperty DurationProperty = DependencyProperty.Register("Duration", typeof(TimeSpan),
                    typeof(ProgressBar), new PropertyMetadata(TimeSpan.FromMilliseconds(1),
                    new PropertyChangedCallback(OnDurationChanged)));

        public TimeSpan Duration
        {
            get { return (TimeSpan)GetValue(DurationProperty); }

            set { SetValue(DurationProperty, value); }
        }

        private static void OnDurationChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ProgressBar progressBar = (ProgressBar)d;

            // A zero Duration redraws with zero marks and position, so RefreshUi reaches its
            // zero-Duration branch and shows the default layout; otherwise the stored values are
            // redrawn against the new length.
            if (TimeSpan.Zero.Equals((TimeSpan)e.NewValue))
                progressBar.RefreshUi(TimeSpan.Zero, TimeSpan.Zero, TimeSpan.Zero);
            else
                progressBar.RefreshUi(progressBar.MarkIn, progressBar.MarkOut, progressBar.Position);
        }

        //.....

        public static DependencyProperty DisablePartColorProperty = DependencyProperty.Register("DisablePartColor", typeof(Brush),
            typeof(ProgressBar), new PropertyMetadata(new SolidColorBrush(Colors.LightBlue)));

        public Brush DisablePartColor
        {
            get { return (Brush)GetValue(DisablePartColorProperty); }
            set { SetValue(DisablePartColorProperty, value); }
        }

        //.....

        public static DependencyProperty DataUsedColorProperty = DependencyProperty.Register("DataUsedColor", typeof(Brush),
            typeof(ProgressBar), new PropertyMetadata(new SolidColorBrush(Colors.Maroon)));

        public Brush DataUsedColor
        {
            get { return (Brush)GetValue(DataUsedColorProperty); }
            set{ SetValue(DataUsedColorProperty, value); }
        }

        //.........RoutedEvents..............

        public static readonly RoutedEvent PositionChangeRequestedEvent = EventManager.RegisterRoutedEvent(
            name: "PositionChangeRequested", routingStrategy: RoutingStrategy.Bubble, 
            handlerType: typeof(PositionRoutedEventHandler), ownerType: typeof(ProgressBar));

        public event PositionRoutedEventHandler PositionChangeRequested
        {
            add { AddHandler(PositionChangeRequestedEvent, value); }
            remove { RemoveHandler(PositionChangeRequestedEvent, value); }
        }

        public ProgressBar()
        {
            InitializeComponent();          
            // With the defaults (Duration 1 ms, marks and position zero) this gives an empty used
            // part, a full free part and the default layout.
            RefreshUi(MarkIn, MarkOut, Position);
        }

        //..............Functions & Events...........//..
        private void SetPosition(TimeSpan position)
        {
            // Keeps the stored marks and redraws with the given position, which need not equal
            // Position (see OnPositionChanged).
            RefreshUi(MarkIn, MarkOut, position);
        }

        private void SetMarks(TimeSpan markIn, TimeSpan markout)
        {
            RefreshUi(markIn, markout, Position);
        }

        /// <summary>
        /// The arguments are used in place of the stored marks and position, while Duration is
        /// always read from the property.
        /// </summary>
        private void RefreshUi(TimeSpan markIn, TimeSpan markOut, TimeSpan position)
        {
            // A zero mark means no mark, so each clamp applies only when its mark is nonzero.
            if (!TimeSpan.Zero.Equals(markIn) && position < markIn)
            {
                position = markIn;
            }

            // MarkOut counts back from the end: with Duration 60 s and MarkOut 10 s the position
            // is capped at 50 s.
            if (!TimeSpan.Zero.Equals(markOut) && position > Duration - markOut)
            {
                position = Duration - markOut;
            }

            // Checked after clamping, so a zero Duration never reaches the divisions by dur below.
            if (TimeSpan.Zero.Equals(Duration))
            {
                MakeProgressDefualt();
                return;
            }

            double mIn = markIn.TotalMilliseconds;
            double dur = Duration.TotalMilliseconds;
            double mOut = markOut.TotalMilliseconds;

            // Length of the marked span and the position's offset into it, both in milliseconds.
            // Example: Duration 10 s, MarkIn 2 s, MarkOut 3 s and position 4 s give dataTS 5000
            // and posTS 2000.
            double dataTS = dur - (mIn + mOut);

            double posTS = position.TotalMilliseconds - markIn.TotalMilliseconds;


            // dataTS is negative when MarkIn plus MarkOut exceed Duration; posTS is negative for a
            // position before markIn that the clamp above left alone, such as a negative position
            // with a zero markIn.
            if (dataTS < 0 || posTS < 0)
            {
                MakeProgressDefualt();

                _clmdDataUsed.Width = new GridLength(0, GridUnitType.Star);
                return;
            }



            // The used share is posTS/dataTS, 0.4 in the example. When the marks fill Duration
            // exactly, dataTS is zero and the share is set to zero instead of dividing, since
            // GridLength rejects NaN and infinite values.
            _clmdDataUsed.Width = new GridLength(dataTS == 0 ? 0 : posTS / dataTS, GridUnitType.Star);

            // The free share is the rest, 0.6 in the example. It is clamped to 0..1 because
            // GridLength also rejects negative values, which a used share above 1 would give.
            double temp = 1 - (dataTS == 0 ? 0 : posTS / dataTS);
            if (temp > 1)
                temp = 1;
            if (temp < 0)
                temp = 0;

            _clmdDataFree.Width = new GridLength(temp, GridUnitType.Star);


            // With no marks the data column keeps the full width; the used and free shares above
            // still apply inside it.
            if (TimeSpan.Zero.Equals(markIn) && TimeSpan.Zero.Equals(markOut))
            {
                MakeProgressDefualt();
            }
            else
            {
                // Each star width is that part's share of Duration, so the example gives 0.2, 0.5
                // and 0.3, with two 10-pixel columns for the marks between them.
                _clmdBeforeMarkin.Width = new GridLength((mIn) / dur, GridUnitType.Star);
                _clmdMarkin.Width = new GridLength(10, GridUnitType.Pixel);
                _clmdData.Width = new GridLength((dataTS) / dur, GridUnitType.Star);
                _clmdMarkOut.Width = new GridLength(10, GridUnitType.Pixel);
                _clmdAfterMarkOut.Width = new GridLength((mOut) / dur, GridUnitType.Star);

                // Square corners in the marked layout, against the radius of 5 used by the default
                // layout.
                _brdDataUsed.CornerRadius = new CornerRadius(0);


                _brdDisablePartLeft.Visibility = Visibility.Visible;
                _brdDisablePartRight.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Shrinks the mark and outside columns to zero so the data column alone fills the bar, and
        /// hides the disabled parts; the used and free widths are left as they are.
        /// </summary>
        private void MakeProgressDefualt()
        {
            _clmdBeforeMarkin.Width = new GridLength(0, GridUnitType.Pixel);
            _clmdMarkin.Width = new GridLength(0, GridUnitType.Pixel);
            _clmdData.Width = new GridLength(1, GridUnitType.Star);
            _clmdMarkOut.Width = new GridLength(0, GridUnitType.Pixel);
            _clmdAfterMarkOut.Width = new GridLength(0, GridUnitType.Pixel);

            _brdDataUsed.CornerRadius = new CornerRadius(5);

            _brdDisablePartLeft.Visibility = Visibility.Hidden;
            _brdDisablePartRight.Visibility = Visibility.Hidden;
        }

        private TimeSpan ValidatePosition(TimeSpan position)
        {
            return position;
        }

        //----------- EVENTS ---------//
        private void Grid_MouseDown(object sender, MouseButtonEventArgs e)
        {
        }

        private void _grMain_MouseMove(object sender, MouseEventArgs e)
        {

        }

        private void _grMain_MouseLeave(object sender, MouseEventArgs e)
        {

        }

        private void _grdData_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // A zero width would make the division below meaningless, so clicks before layout are
            // ignored.
            if (_grdData.ActualWidth == 0) { return; }

            // Maps the click's X fraction of the data grid onto the marked span and adds MarkIn.
            // Example: Duration 10 s, MarkIn 2 s, MarkOut 3 s and a click at 100 of 200 pixels
            // give 5 s × 0.5 + 2 s = 4.5 s.
            TimeSpan position = TimeSpan.FromMilliseconds((Duration - MarkIn - MarkOut ).TotalMilliseconds *
                (e.MouseDevice.GetPosition(_grdData).X / _grdData.ActualWidth));

            position = ValidatePosition(position + MarkIn);

            // The time is only reported through the bubbling event, and handlers decide whether to
            // apply it.
            RaiseEvent(new PositionRoutedEventArgs(PositionChangeRequestedEvent, this, position));
        }

        private void _grdData_MouseMove(object sender, MouseEventArgs e)
        {
            if (_grdData.ActualWidth == 0) 
            {
                return; 
            }

            // Same mapping as the click handler, but the result goes to MousePositionDuration. The
            // event is then marked handled so it stops bubbling.
            TimeSpan position = TimeSpan.FromMilliseconds((Duration - MarkIn - MarkOut).TotalMilliseconds *
                (e.MouseDevice.GetPosition(_grdData).X / _grdData.ActualWidth));

            position = ValidatePosition(position + MarkIn);

            MousePositionDuration = position;

            e.Handled = true;
        }

        private void _grdData_MouseLeave(object sender, MouseEventArgs e)
        {
            // Resets to zero when the pointer leaves, so MousePositionDuration does not keep the
            // last hovered time.
            MousePositionDuration = TimeSpan.Zero;
            e.Handled = true;
        }
    }
}
