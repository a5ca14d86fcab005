/*
 * Contract for stream-to-stream sound processors: SetInputFormat supplies the input format and
 * Apply processes sample blocks. The Query methods map lengths and sample counts between input and
 * output, and OutputFormatChanged signals a new output format.
 */
using System;
using System.IO;

namespace DaldaRa
{
    public interface ISoundFilter
    {
        void SetInputFormat(WaveFormat inputSampleFormat);
        int Apply(Stream input, Stream output, int inputSampleBlockCountToProcess);
        long QueryOutputLength(long inputByteLength);
        long QueryInputLength(long outputByteLength);
        uint QueryInputSampleCount(uint outputSampleCount);
        uint QueryOutputSampleCount(uint inputSampleCount);
        WaveFormat InputFormat { get;}
        WaveFormat OutputFormat { get;}

        event EventHandler OutputFormatChanged;
    }
}
