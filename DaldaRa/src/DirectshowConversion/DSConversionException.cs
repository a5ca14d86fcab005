/*
 * An ApplicationException subtype with only a parameterless constructor, which passes no message
 * or inner exception to the base.
 */
using System;

namespace DaldaRa.DirectshowConversion
{
    public class DSConversionException : ApplicationException
    {
        public DSConversionException()
            : base()
        {

        }

    }
}
