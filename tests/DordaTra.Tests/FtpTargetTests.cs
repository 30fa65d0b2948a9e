/*
 * Each test starts its own FTP server, syncs a temporary local folder to it through targets built
 * from an in-memory configuration, then checks the server's folder on disk directly. The tests
 * cover plain upload and removal, modes read from listings, watched changes, helper URL templates
 * served by an HTTP stub, and throttled text uploads. Every server and stub is disposed by its
 * using block, even when an assertion fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DordaTra.SyncTargets;
using Xunit;

namespace DordaTra.Tests {
	public class FtpTargetTests {
		/// <summary>
		/// Octal modes: 755 for folders and 640 for files.
		/// </summary>
		private const string Modes = "[modes]\nmodedirectory = 755\nmodefile = 640\n";

		[Fact]
		public void PlainFtpUploadsRemovesAndReadsModes() {
			using (FtpServer server = new FtpServer()) {
				IniFile configuration = TestFiles.Configuration(Modes);
				string source = TestFiles.Folder();
				TestFiles.Write(source, "a.txt", "top");
				TestFiles.Write(source, "sub/b.txt", "below");
				ISyncTarget destination = SyncTarget.Get(configuration, false, server.Uri);
				Synchronizer synchronizer = new Synchronizer(SyncTarget.Get(configuration, true, new Uri(source)), destination);

				synchronizer.Sync();
				Assert.Equal("top", File.ReadAllText(Path.Combine(server.Root, "a.txt")));
				Assert.Equal("below", File.ReadAllText(Path.Combine(server.Root, "sub/b.txt")));

				// Both files exist only on the server, so the next Sync must remove them. The
				// 100000000-byte file also tests that a listing with a wide size column is still
				// parsed.
				TestFiles.Write(server.Root, "sub/extra.txt", "server only");
				using (FileStream large = File.Create(Path.Combine(server.Root, "large.bin"))) {
					large.SetLength(100000000); // a size wider than the listing's usual column
				}
				synchronizer.Sync();
				Assert.False(File.Exists(Path.Combine(server.Root, "sub/extra.txt")));
				Assert.False(File.Exists(Path.Combine(server.Root, "large.bin")));

				File.SetUnixFileMode(Path.Combine(server.Root, "a.txt"), UnixFileMode.UserRead | UnixFileMode.UserWrite);
				// 384 is octal 600, the UserRead and UserWrite bits set just above, read back from
				// the server's listing.
				Assert.Equal(384u, destination.GetChildItems(destination.GetRootItem()).Single(i => i.Name == "a.txt").Mode);
			}
		}

		[Fact]
		public void WatchedChangesReachTheFtpServer() {
			using (FtpServer server = new FtpServer()) {
				IniFile configuration = TestFiles.Configuration(Modes);
				string source = TestFiles.Folder();
				TestFiles.Write(source, "before.txt", "renamed");
				TestFiles.Write(source, "old.txt", "deleted");
				ISyncTarget sourceTarget = SyncTarget.Get(configuration, true, new Uri(source));
				Synchronizer synchronizer = new Synchronizer(sourceTarget, SyncTarget.Get(configuration, false, server.Uri));
				// The source is connected before Sync so its watcher already runs when the files
				// change, and it is disconnected in finally.
				sourceTarget.Connect();
				try {
					synchronizer.Sync();
					TestFiles.Write(source, "new.txt", "created");
					File.Move(Path.Combine(source, "before.txt"), Path.Combine(source, "after.txt"));
					File.Delete(Path.Combine(source, "old.txt"));

					string[] expected = { "after.txt", "new.txt" };
					// The watcher reports changes late, so ApplyUntil polls. Renaming keeps the
					// "renamed" text, and deleting removes old.txt from the server.
					TestFiles.ApplyUntil(synchronizer, () => Directory.GetFiles(server.Root).Select(Path.GetFileName).OrderBy(n => n).SequenceEqual(expected));
					Assert.Equal(expected, Directory.GetFiles(server.Root).Select(Path.GetFileName).OrderBy(n => n));
					Assert.Equal("renamed", File.ReadAllText(Path.Combine(server.Root, "after.txt")));
					Assert.Equal("created", File.ReadAllText(Path.Combine(server.Root, "new.txt")));
				} finally {
					sourceTarget.Disconnect();
				}
			}
		}

		[Fact]
		public void HelperUrlsCarryTheSourcesTimesAndModes() {
			using (FtpServer server = new FtpServer())
			using (HttpStub stub = new HttpStub(server.Root)) {
				// The helper URLs point at a stub that serves the FTP root, so whatever the stub
				// does with $mtime and $mode touches the same files the FTP server holds.
				IniFile configuration = TestFiles.Configuration(Modes + "[ftp]\n" +
					"dirurl = " + stub.Url("dir?path=$path") + "\n" +
					"mtimeurl = " + stub.Url("mtime?path=$path&mtime=$mtime") + "\n" +
					"modeurl = " + stub.Url("mode?path=$path&mode=$mode") + "\n");
				string source = TestFiles.Folder();
				TestFiles.Write(source, "a.txt", "top");
				TestFiles.Write(source, "sub/b.txt", "below");
				// The 789 milliseconds check that times survive at millisecond precision, within
				// the 1 ms allowed below, and not just whole seconds.
				File.SetLastWriteTimeUtc(Path.Combine(source, "sub/b.txt"), new DateTime(2001, 2, 3, 4, 5, 6, 789, DateTimeKind.Utc));
				var events = new List<SyncItemEventArgs>();
				ISyncTarget destination = SyncTarget.Get(configuration, false, server.Uri);
				Synchronizer synchronizer = new Synchronizer(SyncTarget.Get(configuration, true, new Uri(source)), destination);
				synchronizer.ItemSynced += (sender, e) => events.Add(e);

				synchronizer.Sync();

				foreach (string path in new[] { "a.txt", "sub/b.txt" }) {
					Assert.Equal(File.GetLastWriteTimeUtc(Path.Combine(source, path)), File.GetLastWriteTimeUtc(Path.Combine(server.Root, path)), TimeSpan.FromMilliseconds(1));
					// UserRead, UserWrite and GroupRead make octal 640, the modefile value.
					Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.GroupRead, File.GetUnixFileMode(Path.Combine(server.Root, path)));
				}
				Assert.Equal("sub", destination.GetItem("sub").Name);

				events.Clear();
				// With the times carried over, a second Sync must neither create nor change
				// anything.
				synchronizer.Sync();
				Assert.DoesNotContain(events, e => e.ChangeType == SyncItemChange.ChangeType.Created || e.ChangeType == SyncItemChange.ChangeType.Changed);
			}
		}

		[Fact]
		public void ThrottledUploadDropsCarriageReturnsOfTextFilesOnly() {
			using (FtpServer server = new FtpServer())
			using (HttpStub stub = new HttpStub()) {
				// The [ftp] section throttles uploads and names .txt as text, and the source:http
				// section lets an HTTP source be read later.
				IniFile configuration = TestFiles.Configuration(Modes + "[ftp]\nbandwidth = 100000\nfiletypestext = .txt\n" + stub.Section("source:http"));
				string source = TestFiles.Folder();
				TestFiles.Write(source, "lines.txt", "one\r\ntwo\r\n");
				// 25000 bytes with a carriage return at every index divisible by 7 and the low
				// byte of the index elsewhere; they must arrive unchanged.
				byte[] binary = Enumerable.Range(0, 25000).Select(i => (byte)(i % 7 == 0 ? '\r' : i)).ToArray();
				File.WriteAllBytes(Path.Combine(source, "data.bin"), binary);

				new Synchronizer(SyncTarget.Get(configuration, true, new Uri(source)), SyncTarget.Get(configuration, false, server.Uri)).Sync();

				Assert.Equal("one\ntwo\n", File.ReadAllText(Path.Combine(server.Root, "lines.txt")));
				Assert.Equal(binary, File.ReadAllBytes(Path.Combine(server.Root, "data.bin")));

				// The same conversion must apply when the text file comes from an HTTP source.
				TestFiles.Write(stub.Root, "served.txt", "three\r\n");
				new Synchronizer(SyncTarget.Get(configuration, true, new Uri(stub.Url(""))), SyncTarget.Get(configuration, false, server.Uri)).Sync();
				Assert.Equal("three\n", File.ReadAllText(Path.Combine(server.Root, "served.txt")));
			}
		}
	}
}
