/*
 * Writes a server configuration into a private folder, starts the server against it and waits
 * until its port accepts connections. Root is the folder the anonymous login sees and may write.
 * Dispose stops the process named in the pid file that the configuration tells the server to
 * write.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace DordaTra.Tests {
	/// <summary>
	/// Runs Debian's proftpd on a free loopback port with an anonymous login that may write into
	/// Root, until disposed.
	/// </summary>
	internal sealed class FtpServer : IDisposable {
		public readonly string Root = TestFiles.Folder();
		public readonly int Port = TestFiles.FreePort();
		private readonly string Folder = TestFiles.Folder();

		public FtpServer() {
			File.WriteAllText(Path.Combine(Folder, "proftpd.conf"),
				"ServerType standalone\nDefaultServer on\nPort " + Port + "\nDefaultAddress 127.0.0.1\n" +
				"User root\nGroup root\nRootLogin on\nUseIPv6 off\nWtmpLog off\n" +
				"PidFile " + Folder + "/proftpd.pid\nScoreboardFile " + Folder + "/scoreboard\nDelayTable none\n" +
				"AuthOrder mod_auth_unix.c\nRequireValidShell off\nUseFtpUsers off\n" +
				"<Anonymous " + Root + ">\n  User root\n  Group root\n  UserAlias anonymous root\n  AllowOverwrite on\n" +
				"  <Limit WRITE>\n    AllowAll\n  </Limit>\n</Anonymous>\n");
			// The constructor returns only after WaitForPort sees the port open, so tests can
			// connect at once.
			Process.Start("proftpd", new[] { "-n", "-c", Path.Combine(Folder, "proftpd.conf") });
			TestFiles.WaitForPort(Port);
		}

		public Uri Uri {
			get { return new Uri("ftp://127.0.0.1:" + Port + "/"); }
		}

		public void Dispose() {
			// The server is found through its pid file, whose path the PidFile line above fixed,
			// rather than through the Process that Start returned.
			Process server = Process.GetProcessById(int.Parse(File.ReadAllText(Path.Combine(Folder, "proftpd.pid")).Trim()));
			server.Kill();
			server.WaitForExit();
		}
	}
}
