/*
 * Event data holding one ConverterStopType, fixed by the constructor and read-only afterward, sent
 * with the converter's stopped event.
 */
using System;

namespace DaldaRa.DirectshowConversion
{
    public class ConverterStoppedEventArgs : EventArgs
    {
        public ConverterStopType CompletionType
        {
            get;
            private set;
        }

        public ConverterStoppedEventArgs(ConverterStopType completionType)
        {
            CompletionType = completionType;
        }
    }
}
