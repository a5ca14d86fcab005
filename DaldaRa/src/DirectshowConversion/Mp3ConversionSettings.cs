namespace DaldaRa.DirectshowConversion
{
    /// <summary>
    /// Settings of the Lame encoder used by <see cref="Mp3FormatConverter"/>.
    /// </summary>
    public class Mp3ConversionSettings
    {
        public Mp3ConversionSettings(int sampleRate)
        {
            SampleRate = sampleRate;
        }

        /// <summary>
        /// Sample rate of the encoded MP3, in Hz.
        /// </summary>
        public int SampleRate { get; private set; }

        public void ApplyTo(ILameConfig lameConfig)
        {
            lameConfig.set_SampleRate(SampleRate);
        }
    }
}
