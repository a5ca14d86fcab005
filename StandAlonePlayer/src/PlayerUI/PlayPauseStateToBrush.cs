/*
 * Turns a PlayPauseState into a round gradient brush for the play button: grey when nothing is
 * loaded, green when paused and red when playing. Convert builds all three brushes, then returns
 * one of them; ConvertBack refuses to convert, so the converter only works one way.
 */
namespace PlayerUI
{
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Data;
    using System.Windows.Ink;
    using System.Windows.Media;
    using System.Windows.Media.Animation;

    /// <summary>
    /// Converts a play/pause state to the button's background brush.
    /// </summary>
    public class PlayPauseStateToBrush : IValueConverter
    {
        #region Public Methods

        /// <summary>
        /// The convert.
        /// </summary>
        /// <param name="value">
        /// The value.
        /// </param>
        /// <param name="targetType">
        /// The target type.
        /// </param>
        /// <param name="parameter">
        /// The parameter.
        /// </param>
        /// <param name="culture">
        /// The culture.
        /// </param>
        /// <returns>
        /// The <see cref="object"/>.
        /// </returns>
        /// <exception cref="ArgumentOutOfRangeException">
        /// </exception>
        public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // New brushes are built on every call, so no two bindings get the same brush instance.
            var grey = new RadialGradientBrush();
            var green = new RadialGradientBrush();
            var red = new RadialGradientBrush();
            // All three brushes use the same stop offsets and differ only in color: one fill color
            // at 0.78 and 0.88, a darker ring at 0.977, a thin white line at 0.982 and a dark rim
            // at 1.0.
            grey.GradientStops.Add(new GradientStop(Color.FromArgb(255, 212, 212, 212), 0.88));
            grey.GradientStops.Add(new GradientStop(Color.FromArgb(255, 212, 212, 212), 0.78));
            grey.GradientStops.Add(new GradientStop(Color.FromArgb(255, 160, 160, 160), 0.977));
            grey.GradientStops.Add(new GradientStop(Colors.White, 0.982));
            grey.GradientStops.Add(new GradientStop(Colors.DimGray, 1.0));
            green.GradientStops.Add(new GradientStop(Color.FromArgb(255, 154, 203, 0), 0.88));
            green.GradientStops.Add(new GradientStop(Color.FromArgb(255, 154, 203, 0), 0.78));
            green.GradientStops.Add(new GradientStop(Color.FromArgb(255, 121, 196, 18), 0.977));
            green.GradientStops.Add(new GradientStop(Colors.White, 0.982));
            green.GradientStops.Add(new GradientStop(Colors.Green, 1.0));
            red.GradientStops.Add(new GradientStop(Color.FromArgb(255, 240, 130, 100), 0.88));
            red.GradientStops.Add(new GradientStop(Color.FromArgb(255, 240, 130, 100), 0.78));
            red.GradientStops.Add(new GradientStop(Color.FromArgb(255, 240, 87, 69), 0.977));
            red.GradientStops.Add(new GradientStop(Colors.White, 0.982));
            red.GradientStops.Add(new GradientStop(Colors.DarkRed, 1.0));
            // A value that is not a boxed PlayPauseState makes this cast throw before any case is
            // reached.
            switch ((PlayPauseState)value)
            {
                case PlayPauseState.NotLoaded:
                    return grey;
                case PlayPauseState.Paused:
                    return green;
                case PlayPauseState.Playing:
                    return red;
                // A number cast to PlayPauseState that matches none of the three named states ends
                // up here.
                default:
                    throw new ArgumentOutOfRangeException("value");
            }
        }
        /// <summary>
        /// A brush can't be turned back into a state, so a two-way binding that tries to write back
        /// gets NotSupportedException.
        /// </summary>
        public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }


        #endregion
    }
}
