namespace PlayerUI
{
    using System.Windows;

    using DaldaRa;
    using PelteLix;

    using WaveForm;

    /// <summary>
    /// A window that shows the waveform of an audio file.
    /// </summary>
    public partial class AdvancePreview : Window
    {
        #region Static Fields

        /// <summary>
        /// The _ advance preview.
        /// </summary>
        private static AdvancePreview _advancePreview;

        #endregion

        /// <summary>
        /// Initializes a new instance of the <see cref="AdvancePreview"/> class.
        /// </summary>
        public AdvancePreview()
        {
            InitializeComponent();
        }

        #region Public Methods

        /// <summary>
        /// The initialize.
        /// </summary>
        /// <param name="fileName">
        /// The file name.
        /// </param>
        public void Initialize(string fileName)
        {
            // The waveform is drawn from the spk stream, but its byte length is taken from a
            // separate WAV parse of the same file.
            var parser = new WavParser();
            SpkStream spkStream = WaveFormHelper.GetSpkFromWaveFileName(fileName, true);
            WaveFormatInfo waveFormatInfo = WaveHelper.ToWaveFormatInfo(spkStream.SpkHeader.WaveFormat);
            // If the file does not open as WAV, the control is never initialized and the window
            // shows an empty waveform.
            if (parser.OpenMedia(new MediaUri(fileName)))
            {
                waveFormatInfo.SamplesByteLength = parser.WavSampleStream.Length;
                _uctWaveForm.Initialize(waveFormatInfo, null, spkStream.SpkSampleStream);
            }
        }

        /// <summary>
        /// The advance preview file.
        /// </summary>
        /// <param name="fileName">
        /// The file name.
        /// </param>
        public static AdvancePreview AdvancePreviewFile(string fileName)
        {
            // The new window is built before the old one closes, so a failure while loading leaves
            // the previous preview open.
            var advancePreview = new AdvancePreview();
            advancePreview.Initialize(fileName);
            // Only one preview window is tracked at a time; opening a new one closes the last.
            if (_advancePreview != null)
            {
                _advancePreview.Close();
            }

            advancePreview.Show();
            _advancePreview = advancePreview;

            return advancePreview;
        }

        #endregion
        
    }
}
