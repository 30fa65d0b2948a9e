using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace DordaTra.Tests {
	/// <summary>
	/// Temporary folders, configuration files and loopback ports for the tests.
	/// </summary>
	internal static class TestFiles {
		public static string Folder() {
			string path = Path.Combine(Path.GetTempPath(), "dordatra-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(path);
			return path;
		}

		public static IniFile Configuration(string text) {
			string path = Path.Combine(Folder(), "DordaTra.ini");
			File.WriteAllText(path, text);
			return new IniFile(path);
		}

		public static void Write(string root, string path, string contents) {
			Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(root, path)));
			File.WriteAllText(Path.Combine(root, path), contents);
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
				} catch (SocketException) when (tries < 100) {
					Thread.Sleep(100);
				}
			}
		}
	
		/// <summary>
		/// Applies the source's changes until done() holds, for 15 seconds at most: the watcher
		/// delivers its events in its own time.
		/// </summary>
		public static void ApplyUntil(Synchronizer synchronizer, Func<bool> done) {
			Stopwatch clock = Stopwatch.StartNew();
			while (!done() && clock.Elapsed.TotalSeconds < 15) {
				Thread.Sleep(200);
				synchronizer.ApplyChanges();
			}
		}
	}
}
