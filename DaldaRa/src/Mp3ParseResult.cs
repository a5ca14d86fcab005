/*
 * Outcomes of parsing MP3 media, from success to a missing file.
 */
using System.Windows.Forms;

namespace DaldaRa
{
    public enum Mp3ParseResult
    {
        NoError,
        GenericError,
        FormatNotSupported,
        FileNotFound
    }
}
