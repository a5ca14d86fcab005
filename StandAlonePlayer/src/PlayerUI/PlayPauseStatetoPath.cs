namespace PlayerUI
{
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Data;
    using System.Windows.Ink;
    using System.Windows.Media.Animation;

    /// <summary>
    /// Converts a play/pause state to the visibility of the play or pause symbol.
    /// </summary>
    public class PlayPauseStatetoPath : IValueConverter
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
            // The string "1" selects the play triangle; no parameter selects the pause bars. The
            // two branches are exact opposites, so only one symbol shows at a time.
            if (("1").Equals(parameter))
            {
                switch ((PlayPauseState)value)
                {
                    case PlayPauseState.NotLoaded:
                        // While nothing is loaded, the play triangle shows over the grey brush.
                        return Visibility.Visible;
                    case PlayPauseState.Paused:
                        return Visibility.Visible;
                    case PlayPauseState.Playing:
                        return Visibility.Hidden;
                    default:
                        throw new ArgumentOutOfRangeException("value");
                }
            }
           
            switch ((PlayPauseState)value)
            {
                case PlayPauseState.NotLoaded:
                    return Visibility.Hidden;
                case PlayPauseState.Paused:
                    return Visibility.Hidden; 
                case PlayPauseState.Playing:
                    return Visibility.Visible;
                default:
                    throw new ArgumentOutOfRangeException("value");
            }
           
        }
        public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        #endregion
    }
}
