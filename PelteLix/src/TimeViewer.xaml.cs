/*
 * Shows a TimeSpan as a row of Digit, Colon and Dot controls built from the TimeFormat string. A
 * new format is validated, then SetTimeFormat rebuilds the row with one child per format
 * character, copies TurnedOn, Animatable and MinOpacity to the children, and redraws. A new
 * Duration goes to SetDuration, which formats the time as text and sets each Digit from the
 * character at its index. The two methods share the mmmDetected and formated flags: the first
 * picks the minute-count formatting path, and the second lets the first SetDuration call build the
 * row if no format change has done so. Changes to TurnedOn, Animatable or MinOpacity only re-copy
 * that state to the existing children.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace PelteLix
{
    /// <summary>
    /// Interaction logic for TimeViewer.xaml
    /// </summary>
    public partial class TimeViewer : UserControl
    {
        //.............Dependency Properties..............//

        public static DependencyProperty AnimationDurationProperty = DependencyProperty.Register("AnimationDuration", typeof(TimeSpan),
                    typeof(TimeViewer), new PropertyMetadata(new TimeSpan(0, 0, 0, 0, 150)));

        public TimeSpan AnimationDuration
        {
            get { return (TimeSpan)GetValue(AnimationDurationProperty); }

            set { SetValue(AnimationDurationProperty, value); }
        }

        //.....

        public static DependencyProperty TurnedOnProperty = DependencyProperty.Register("TurnedOn", typeof(bool),
                    typeof(TimeViewer),
                    new PropertyMetadata(true, new PropertyChangedCallback(OnTurnedOnChanged)));

        public bool TurnedOn
        {
            get { return (bool)GetValue(TurnedOnProperty); }

            set 
            {
                SetValue(TurnedOnProperty, value); 
            }
        }

        private static void OnTurnedOnChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((TimeViewer)d).PassStateToChildren();
        }

        //.....

        public static DependencyProperty MinOpacityProperty = DependencyProperty.Register("MinOpacity", typeof(double),
            typeof(TimeViewer),
            new PropertyMetadata(0.1, new PropertyChangedCallback(OnMinOpacityChanged)));

        public double MinOpacity
        {
            get { return (double)GetValue(MinOpacityProperty); }

            set { SetValue(MinOpacityProperty, value); }
        }

        static void OnMinOpacityChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((TimeViewer)d).PassStateToChildren();
        }

        //.....

        public static DependencyProperty AnimatableProperty = DependencyProperty.Register("Animatable", typeof(bool),
            typeof(TimeViewer), 
            new PropertyMetadata(true, new PropertyChangedCallback(OnAnimatableChanged)));

        public bool Animatable
        {
            get { return (bool)GetValue(AnimatableProperty); }

            set { SetValue(AnimatableProperty, value); }
        }

        static void OnAnimatableChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((TimeViewer)d).PassStateToChildren();
        }

        //.....

        public static DependencyProperty TimeFormatProperty = DependencyProperty.Register("TimeFormat", typeof(string),
            typeof(TimeViewer),
            new PropertyMetadata("hh:mm:ss", new PropertyChangedCallback(OnTimeFormatChanged)), new ValidateValueCallback(OnTimeFormatvalidateValueRequested));

        public string TimeFormat
        {
            get { return (string)GetValue(TimeFormatProperty); }

            set { SetValue(TimeFormatProperty, value); }
        }

        private static void OnTimeFormatChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            TimeViewer timeViewer = (TimeViewer)d;
            timeViewer.SetTimeFormat((string)e.NewValue);
        }

        private static bool OnTimeFormatvalidateValueRequested(object value)
        {
            try
            {
                // Null, empty and one-character formats are rejected. The outer catch also turns a
                // failed cast of a non-string value into false.
                if (string.IsNullOrEmpty((string)value) || ((string)value).Length == 1)
                    return false;
                // Only m, h, s, f, H, dot and colon may appear.
                if (System.Text.RegularExpressions.Regex.IsMatch((string)value, "[^mhsfH.:]"))
                {
                    return false;
                }
                // The minute-count form mmm:ss. takes one to three f digits. More are rejected
                // here, while one to three are accepted next without trying DateTime formatting.
                if (System.Text.RegularExpressions.Regex.IsMatch((string)value, "^(mmm)[:](s{2})[.](f{3})f+$"))
                    return false;
                if (System.Text.RegularExpressions.Regex.IsMatch((string)value, "^(mmm)[:](s{2})[.](f{1,3})$"))
                    return true;
                // Any other format must be accepted by DateTime.ToString, and a format it throws
                // on is rejected.
                try
                {
                    DateTime.Today.ToString((string)value);
                }
                catch (Exception)
                {
                    return false;
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
            
        }

        //*********

        public static DependencyProperty DurationProperty = DependencyProperty.Register("Duration", typeof(TimeSpan),
            typeof(TimeViewer), 
            new PropertyMetadata(TimeSpan.Zero, new PropertyChangedCallback(OnDurationChanged)));

        public TimeSpan Duration
        {
            get { return (TimeSpan)GetValue(DurationProperty); }

            set { SetValue(DurationProperty, value); }
        }

        private static void OnDurationChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            TimeViewer timeViewer = (TimeViewer)d;
            timeViewer.SetDuration((TimeSpan)e.NewValue);
        }

        //*********


        //......Functions..................//

        bool mmmDetected = false;
        /// <summary>
        /// formated is true once SetTimeFormat has built the row at least once; mmmDetected is true
        /// while the format is the mmm:ss.f form.
        /// </summary>
        bool formated = false;

        public TimeViewer()
        {
            // No row is built here; it comes from the first TimeFormat change or the first
            // SetDuration call.
            InitializeComponent();
        }

        /// <summary>
        /// Gives every Digit, Colon and Dot the viewer's TurnedOn, Animatable and MinOpacity.
        /// </summary>
        private void PassStateToChildren()
        {
            // Children other than Digit, Colon and Dot are skipped.
            foreach (UIElement child in _sp.Children)
            {
                if (child is Digit digit)
                {
                    digit.TurnedOn = TurnedOn;
                    digit.Animatable = Animatable;
                    digit.MinOpacity = MinOpacity;
                }
                else if (child is Colon colon)
                {
                    colon.ColonTurnedOn = TurnedOn;
                    colon.ColonAnimatable = Animatable;
                    colon.MinOpacity = MinOpacity;
                }
                else if (child is Dot dot)
                {
                    dot.DotTurnedOn = TurnedOn;
                    dot.DotAnimatable = Animatable;
                    dot.MinOpacity = MinOpacity;
                }
            }
        }

        private void SetTimeFormat(string timeFormat)
        {
            // Reset first so a format that no longer matches the minute-count form falls back to
            // DateTime formatting.
            mmmDetected = false;
            if (System.Text.RegularExpressions.Regex.IsMatch(timeFormat, "^(mmm)[:](s{2})[.](f{1,3})$"))
            {
                mmmDetected = true;
            }

            // Every character other than colon and dot becomes a Digit. The row therefore has one
            // child per format character, and child i lines up with character i of the formatted
            // text as long as formatting keeps the length.
            _sp.Children.Clear();

            foreach (char ch in timeFormat)
            {
                if (ch.Equals(':'))
                {
                    _sp.Children.Add(new Colon());
                }
                else if (ch.Equals('.'))
                {
                    _sp.Children.Add(new Dot());
                }
                else
                {
                    _sp.Children.Add(new Digit());
                }
            }
            PassStateToChildren();
            // Set before the redraw, because SetDuration would otherwise call SetTimeFormat again
            // and recurse without end.
            formated = true;
            // Redraws the current Duration into the new row.
            SetDuration(Duration);
        }

        private void SetDuration(TimeSpan duration)
        {
            // The default TimeFormat raises no change callback, so without this the first Duration
            // would go to a row never built from it.
            if (!formated) { SetTimeFormat(TimeFormat); }

            string s;
            
            // Minute-count path: the minutes can exceed 59, since TotalMinutes is floored rather
            // than wrapped into hours.
            if (mmmDetected)
            {
                string fractionFormat = "000";
                // Milliseconds per shown digit's unit: 1 for thousandths, 10 for hundredths and
                // 100 for tenths.
                int unit = 1;
                // The validator lets only one to three f through, so the final branch means a
                // single f.
                if (TimeFormat.EndsWith("fff"))
                {
                    fractionFormat = "000";
                }
                else if (TimeFormat.EndsWith("ff"))
                {
                    fractionFormat = "00";
                    unit = 10;
                }
                else
                {
                    fractionFormat = "0";
                    unit = 100;
                }

                // Example: 1 h 5 min 7.891 s with mmm:ss.ff gives 065 minutes, 07 seconds and
                // 891/10 = 89 hundredths, so 065:07.89. The integer division truncates rather than
                // rounds.
                s = Math.Floor(duration.TotalMinutes).ToString("000") + ":" + duration.Seconds.ToString("00") + "." + (duration.Milliseconds / unit).ToString(fractionFormat);
            }
            else
            {
                // Other formats render the duration as a time of day after midnight, so only time
                // fields appear and a duration of a day or more wraps around.
                DateTime d = DateTime.Today;
                d = d.Add(duration);
                s = d.ToString(TimeFormat);
                // hh is the 12-hour clock, so hour 0 prints as 12. Under an hour the first two
                // characters become 00, turning 12:05:00 into 00:05:00 for five minutes.
                if (duration < TimeSpan.FromHours(1) && TimeFormat.StartsWith("hh"))
                {
                    s = s.Remove(0, 2);
                    s = s.Insert(0, "00");
                }
            }

            Digit digit = null;
            int digitValue;

            // Math.Min keeps the index inside both the text and the row when their lengths differ,
            // such as for a minute count above 999. Characters past the last child are dropped.
            for (int i = 0; i < Math.Min(s.Length, _sp.Children.Count); i++)
            {
                if (!s[i].Equals(':') && !s[i].Equals('.'))
                {
                    // Separators and non-numeric characters leave their child unchanged. A numeric
                    // character sets the Digit at the same index, with its value 0 to 9 cast to
                    // Digits.
                    if (int.TryParse(s[i].ToString(), out digitValue))
                    {
                        digit = _sp.Children[i] as Digit;
                        if (digit != null)
                        {
                            digit.DigitValue = (Digits)digitValue;
                        }
                    }
                }
            }
        }
    }
}
