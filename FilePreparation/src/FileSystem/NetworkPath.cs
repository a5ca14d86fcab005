namespace FilePreparation.FileSystem
{
    using System;
    using System.IO;

    /// <summary>
    /// A URL under the local HTTP server's prefix that serves a stream, for readers that take
    /// only a URI. It is registered with the server when made and removed when disposed.
    /// </summary>
    public class NetworkPath : IDisposable
    {
        public NetworkPath(Stream stream)
        {
            if (stream == null)
                throw new ArgumentNullException("stream");
            Stream = stream;
            Path = new Uri(HttpServer.Instance.Prefix + Guid.NewGuid().ToString("N"));
            HttpServer.Instance.AddNetworkPath(this);
        }

        public Uri Path { get; private set; }

        public Stream Stream { get; private set; }

        public override string ToString()
        {
            return Path.ToString();
        }

        public void Dispose()
        {
            HttpServer.Instance.RemoveNetworkPath(this);
        }
    }
}
