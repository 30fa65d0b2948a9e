using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace DordaTra.Tests {
	/// <summary>
	/// Runs stubs/httpserver.py on a free loopback port, serving a folder, until disposed.
	/// </summary>
	internal sealed class HttpStub : IDisposable {
		public readonly string Root = TestFiles.Folder();
		public readonly int Port = FreePort();
		private readonly Process Server;

		public HttpStub() {
			string repository = AppContext.BaseDirectory;
			while (!File.Exists(Path.Combine(repository, "stubs", "httpserver.py")))
				repository = Path.GetDirectoryName(repository.TrimEnd('/'));
			ProcessStartInfo start = new ProcessStartInfo("python3");
			start.ArgumentList.Add(Path.Combine(repository, "stubs", "httpserver.py"));
			start.ArgumentList.Add(Root);
			start.ArgumentList.Add(Port.ToString());
			Server = Process.Start(start);
			WaitForPort(Port);
		}

		public static int FreePort() {
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}

		public static void WaitForPort(int port) {
			for (int tries = 0; ; tries++) {
				try {
					using (new TcpClient("127.0.0.1", port))
						return;
				}
				catch (SocketException) when (tries < 100) {
					Thread.Sleep(100);
				}
			}
		}

		public string Url(string route) {
			return "http://127.0.0.1:" + Port + "/" + route;
		}

		/// <summary>
		/// A configuration section whose URL templates point at this server.
		/// </summary>
		public string Section(string name) {
			return "[" + name + "]\n" +
			       "geturl = " + Url("get?path=$path") + "\n" +
			       "seturl = " + Url("set?path=$path&type=$type&mode=$mode&mtime=$mtime") + "\n" +
			       "deleteurl = " + Url("delete?path=$path") + "\n" +
			       "dirurl = " + Url("dir?path=$path") + "\n";
		}

		public void Dispose() {
			Server.Kill();
			Server.WaitForExit();
		}
	}
}
