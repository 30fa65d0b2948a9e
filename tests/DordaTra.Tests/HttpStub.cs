/*
 * Starts a script that serves a folder on a free loopback port and waits until the port answers.
 * Url and Section build addresses and configuration on that port. Dispose kills the process.
 * Without an argument the served folder is a new temporary one.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace DordaTra.Tests {
	/// <summary>
	/// Runs stubs/httpserver.py on a free loopback port, serving a folder, until disposed.
	/// </summary>
	internal sealed class HttpStub : IDisposable {
		public readonly string Root;
		public readonly int Port = TestFiles.FreePort();
		private readonly Process Server;

		public HttpStub() : this(TestFiles.Folder()) {
		}

		public HttpStub(string root) {
			Root = root;
			string repository = AppContext.BaseDirectory;
			// Climbs from the test binary's folder to the first parent holding the script. TrimEnd
			// is needed because GetDirectoryName of a path ending in '/' returns that same folder.
			while (!File.Exists(Path.Combine(repository, "stubs", "httpserver.py")))
				repository = Path.GetDirectoryName(repository.TrimEnd('/'));
			ProcessStartInfo start = new ProcessStartInfo("python3");
			start.ArgumentList.Add(Path.Combine(repository, "stubs", "httpserver.py"));
			start.ArgumentList.Add(Root);
			start.ArgumentList.Add(Port.ToString());
			Server = Process.Start(start);
			TestFiles.WaitForPort(Port);
		}

		public string Url(string route) {
			return "http://127.0.0.1:" + Port + "/" + route;
		}

		/// <summary>
		/// A configuration section whose URL templates point at this server.
		/// </summary>
		public string Section(string name) {
			// The $path, $type, $mode and $mtime placeholders stay in the text for the target to
			// fill in.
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
