/*
 * A WPF user control that draws one seven-segment digit from seven path elements, lighting the
 * chosen segments at full opacity and dimming the rest to MinOpacity. Each property change
 * callback feeds SetLEDs, which looks up the segment pattern for the value in a fixed table and
 * then either animates or directly sets each segment's opacity. TurnedOn gates the display: while
 * it is false, every value shows the all-off row. AnimationDuration and Animatable have no
 * callback, so a change to them only shows at the next redraw.
 */
using System;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Controls;

namespace PelteLix
{
    public partial class Digit : UserControl
    {
        /// <summary>
        /// No default is given, so it starts false. Switching it on redraws the current DigitValue,
        /// and switching it off redraws the all-off pattern.
        /// </summary>
        public static DependencyProperty TurnedOnProperty = DependencyProperty.Register("TurnedOn", typeof(Boolean), typeof(Digit), 
            new PropertyMetadata(new PropertyChangedCallback(OnTurnedOnChanged)));

        public bool TurnedOn
        {
            get { return (Boolean) GetValue(TurnedOnProperty);}
            set { SetValue(TurnedOnProperty, value);}
        }

        static void OnTurnedOnChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            Digit digit = (Digit)d;

            if ((bool)e.NewValue == true)
            {
                digit.SetLEDs((int)digit.DigitValue);
            }
            else
                digit.SetLEDs((int)Digits.None);
        }

        /// <summary>
        /// The default animation length is 150 milliseconds, and it is read again on each redraw.
        /// </summary>
        public static DependencyProperty AnimationDurationProperty = DependencyProperty.Register("AnimationDuration", typeof(TimeSpan), typeof(Digit), new PropertyMetadata(new TimeSpan(0,0,0,0,150)));
        public TimeSpan AnimationDuration
        {
            get {return (TimeSpan) GetValue(AnimationDurationProperty);}
            set {SetValue(AnimationDurationProperty, value);}
        }

        public static DependencyProperty AnimatableProperty = DependencyProperty.Register("Animatable", typeof(bool), typeof(Digit), new PropertyMetadata(true));
        public bool Animatable
        {
            get { return (bool)GetValue(AnimatableProperty);}
            set { SetValue(AnimatableProperty, value);}
        }

        /// <summary>
        /// Changing the value redraws the digit, but the value only shows while TurnedOn is true.
        /// </summary>
        public static readonly DependencyProperty DigitValueProperty = DependencyProperty.Register("DigitValue", typeof(Digits), typeof(Digit),
            new FrameworkPropertyMetadata(Digits.None,  new PropertyChangedCallback(OnDigitValuePropertyChanged)));

        public Digits DigitValue
        {
            get { return (Digits)GetValue(DigitValueProperty); }
            set { SetValue(DigitValueProperty, value); }
        }

        static void OnDigitValuePropertyChanged(DependencyObject source,
            DependencyPropertyChangedEventArgs e)
        {
            Digit d = (Digit)source;

            if(d.TurnedOn)
                d.SetLEDs((int)(Digits)e.NewValue);
            else
                d.SetLEDs((int)Digits.None);
        }

        /// <summary>
        /// Unlit segments use this opacity, and a change reapplies the current value so they update
        /// at once.
        /// </summary>
        public static readonly DependencyProperty MinOpacityProperty = DependencyProperty.Register("MinOpacity", typeof(double), typeof(Digit),
            new FrameworkPropertyMetadata(0.2, new PropertyChangedCallback(OnMinOpacityChanged)));

        public double MinOpacity
        {
            get { return (double)GetValue(MinOpacityProperty); }
            set { SetValue(MinOpacityProperty, value); }
        }

        static void OnMinOpacityChanged(DependencyObject source,
            DependencyPropertyChangedEventArgs e)
        {
            Digit d = (Digit)source;

            d.SetLEDs((int)d.DigitValue);
        }


        /// <summary>
        /// These are parallel arrays: index i holds the i-th segment path and the animation object
        /// reused for it on every redraw.
        /// </summary>
        System.Windows.Shapes.Path[] _paths = new System.Windows.Shapes.Path[7];
        DoubleAnimation[] _animations = new DoubleAnimation[7];

        public Digit()
        {
            InitializeComponent();

            _paths[0] = _lED1;
            _paths[1] = _lED2;
            _paths[2] = _lED3;
            _paths[3] = _lED4;
            _paths[4] = _lED5;
            _paths[5] = _lED6;
            _paths[6] = _lED7;

            for (int i = 0; i < _animations.Length; i++)
            {
                _animations[i] = new DoubleAnimation();
            }
        }

        /// <summary>
        /// There is one row per digit from 0 to 9 plus an all-off row. Column i says whether
        /// _paths[i] is lit, so 1 lights only the fifth and sixth segments.
        /// </summary>
        bool[,] _numbers = new bool[,]{
						{true,true,true,true,true,true,false},	//0
						{false,false,false,false,true,true,false},//1
						{true,false,true,true,false,true,true},	//2
						{true,false,false,true,true,true,true},	//3
						{false,true,false,false,true,true,true},	//4
						{true,true,false,true,true,false,true},	//5
						{true,true,true,true,true,false,true},	//6
						{true,false,false,false,true,true,false},	//7
						{true,true,true,true,true,true,true},		//8
						{true,true,false,true,true,true,true},		//9
						{false,false,false,false,false,false,false}	//off
										};

        /// <summary>
        /// Values outside 0 to 9, and any value while TurnedOn is false, are replaced by
        /// Digits.None before the table is indexed.
        /// </summary>
        void SetLEDs(int value)
        {
            //Check Value
            if (value < 0 || value > 9)
                value = (int)Digits.None;

            if (!TurnedOn)
                value = (int)Digits.None;
            
            Func<bool,double> ToOpacity = o => o == true ? 1 : MinOpacity;

            //Set LED opacity according to number
            for (int i = 0; i < _paths.Length; i++)
            {
                if (Animatable)
                {
                    // Starting from the current opacity lets a new change continue smoothly from
                    // wherever a running animation has reached.
                    _animations[i].From = _paths[i].Opacity;
                    _animations[i].To = ToOpacity(_numbers[value, i]);
                    _animations[i].Duration = AnimationDuration;
                    _paths[i].BeginAnimation(Digit.OpacityProperty, _animations[i]);
                }
                else
                {
                    // The animation must be cleared first, because an active animation would
                    // override the local Opacity value set on the next line.
                    _paths[i].BeginAnimation(Digit.OpacityProperty, null);
                    _paths[i].Opacity = ToOpacity(_numbers[value, i]);
                }
            }
        }
    }
}
