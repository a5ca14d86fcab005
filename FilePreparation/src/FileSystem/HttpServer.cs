using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;

namespace FilePreparation.FileSystem
{
	internal class HttpServer
	{
		private const string _prefix = "http://localhost:8080/";

		private List<NetworkPath> _networkPaths = new List<NetworkPath>();
		private HttpListener _listener;
		private static HttpServer _instance;

		private HttpServer()
		{
			_listener = new HttpListener();
			_listener.Prefixes.Add(_prefix);
			// A client that goes away mid-download must not end the process from the callback.
			_listener.IgnoreWriteExceptions = true;
			_listener.Start();

			StartNewSession();
		}

		internal string Prefix { get { return _prefix; } }

		private void StartNewSession()
		{
			_listener.BeginGetContext(ListenerCallback, _listener);
		}

		private void ListenerCallback(IAsyncResult result)
		{
			// The callback also runs when listening stops, and EndGetContext would then throw.
			if (_listener.IsListening)
			{
				HttpListenerContext context;
				try
				{
					context = _listener.EndGetContext(result);
				}
				catch (HttpListenerException)
				{
					// Listening stopped between the check above and this call.
					return;
				}

				// Accept the next request before serving this one, so requests keep being taken
				// while this response streams.
				StartNewSession();

				HttpListenerRequest request = context.Request;
				// Only an exact match of the full request URL is served; anything else gets 404.
				var networkPath = _networkPaths.FirstOrDefault(o => o.Path.Equals(request.Url));

				var response = context.Response;

				if (networkPath == null)
				{
					response.StatusCode = 404;
					response.Close();
					return;
				}

				response.StatusCode = 200;
				response.ContentLength64 = networkPath.Stream.Length;

				var output = response.OutputStream;
				// Each request is served from the stream's start and keeps its own place in it, as
				// requests for the same path, one after another or at once, share the stream.
				long position = 0;

				const int bufferSize = 1024;
				var buffer = new byte[bufferSize];

				int bytesRead;

				while (true)
				{
					lock (networkPath.Stream)
					{
						networkPath.Stream.Position = position;
						bytesRead = networkPath.Stream.Read(buffer, 0, buffer.Length);
					}
					if (bytesRead == 0)
						break;
					position += bytesRead;
					output.Write(buffer, 0, bytesRead);
				}

				output.Close();
			}
		}

		internal void AddNetworkPath(NetworkPath networkpath)
		{
			_networkPaths.Add(networkpath);
		}

		internal void RemoveNetworkPath(NetworkPath networkpath)
		{
			_networkPaths.Remove(networkpath);
		}

		public static HttpServer Instance
		{
			get
			{
				// First access starts listening on the fixed prefix.
				if (_instance == null)
				{
					_instance = new HttpServer();
				}

				return _instance;
			}
		}
	}
}
