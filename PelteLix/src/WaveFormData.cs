/*
 * Holds one channel's max and min series for drawing, as two lists of doubles.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;

namespace PelteLix
{
    public class WaveFormData
    {
        #region Public Properties

        public IList<double> WaveValuesMax { get; set; }

        public IList<double> WaveValuesMin { get; set; }
        #endregion

        #region Constructor
        /// <summary>
        /// Stores the lists as given. WaveForm passes values already scaled to about −1..1.
        /// </summary>
        public WaveFormData(IList<double> waveValuesMax, IList<double> waveValuesMin)
        {
            WaveValuesMax = waveValuesMax;
            WaveValuesMin = waveValuesMin;
        } 
        #endregion
    }
}
