using System;
using System.IO;
using System.Net;

namespace DaldaRa
{
    /// <summary>
    /// Address of a media: a local path or a network URL.
    /// </summary>
    [Serializable]
    public class MediaUri
    {
        public MediaUri(string uri)
        {
            if (uri == null)
                throw new ArgumentNullException("uri");
            URI = uri;
        }

        public string URI { get; private set; }

        /// <summary>
        /// True for http, https and ftp URLs; local and UNC paths are not over the network.
        /// </summary>
        public bool IsOverNetwork
        {
            get
            {
                Uri u;
                return Uri.TryCreate(URI, UriKind.Absolute, out u) &&
                       (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps || u.Scheme == Uri.UriSchemeFtp);
            }
        }

        /// <summary>
        /// Opens the media: a local file read-only and seekable, a network URL as its live
        /// response stream.
        /// </summary>
        /// <exception cref="ReachMediaFailedException">The media cannot be reached.</exception>
        public ConnectionContext CreateStream()
        {
            try
            {
                if (IsOverNetwork)
                {
                    WebResponse response = WebRequest.Create(URI).GetResponse();
                    return new ConnectionContext { MediaStream = response.GetResponseStream(), IsLive = true };
                }
                return new ConnectionContext { MediaStream = new FileStream(URI, FileMode.Open, FileAccess.Read, FileShare.Read), IsLive = false };
            }
            catch (Exception e)
            {
                throw new ReachMediaFailedException("Cannot reach media " + URI + ": " + e.Message, e);
            }
        }

        public override string ToString()
        {
            return URI;
        }
    }
}
