/*
 * Drives Synchronizer between two local temporary folders, checking a full Sync, a repeated Sync
 * that changes nothing, and changes passed on by the source's watcher. A last test calls
 * Program.Main with too few arguments and reads the usage text from a captured console.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DordaTra.SyncTargets;
using Xunit;

namespace DordaTra.Tests {
	public class SynchronizerTests {
		private static readonly IniFile Configuration = TestFiles.Configuration("[modes]\nmodedirectory = 755\nmodefile = 644\n");

		/// <summary>
		/// Subscribes before any Sync, so the list gets every event, Loading ones included.
		/// </summary>
		private static Synchronizer Join(ISyncTarget source, ISyncTarget destination, List<SyncItemEventArgs> events) {
			Synchronizer synchronizer = new Synchronizer(source, destination);
			synchronizer.ItemSynced += (sender, e) => events.Add(e);
			return synchronizer;
		}

		[Fact]
		public void SyncCopiesTheTreeOnce() {
			string source = TestFiles.Folder(), destination = TestFiles.Folder();
			TestFiles.Write(source, "a.txt", "top");
			TestFiles.Write(source, "sub/b.txt", "middle");
			TestFiles.Write(source, "sub/deep/c.txt", "bottom");
			// An old time on a nested file checks that copies keep the source's times exactly.
			File.SetLastWriteTimeUtc(Path.Combine(source, "sub/b.txt"), new DateTime(2001, 2, 3, 4, 5, 6, DateTimeKind.Utc));
			TestFiles.Write(destination, "only.txt", "stale");
			var events = new List<SyncItemEventArgs>();
			Synchronizer synchronizer = Join(SyncTarget.Get(Configuration, true, new Uri(source)),
			                                 SyncTarget.Get(Configuration, false, new Uri(destination)), events);

			synchronizer.Sync();

			foreach (string path in new[] { "a.txt", "sub/b.txt", "sub/deep/c.txt" }) {
				Assert.Equal(File.ReadAllText(Path.Combine(source, path)), File.ReadAllText(Path.Combine(destination, path)));
				Assert.Equal(File.GetLastWriteTimeUtc(Path.Combine(source, path)), File.GetLastWriteTimeUtc(Path.Combine(destination, path)));
			}
			// The root folder is reported with an empty FullPath.
			Assert.Contains(events, e => e.ChangeType == SyncItemChange.ChangeType.Loading && e.Item.FullPath == "");
			Assert.Contains(events, e => e.ChangeType == SyncItemChange.ChangeType.Deleted && e.Item.FullPath == "only.txt" && !e.Success);

			events.Clear();
			// Since the times were copied, the second Sync must neither create nor change
			// anything.
			synchronizer.Sync();
			Assert.DoesNotContain(events, e => e.ChangeType == SyncItemChange.ChangeType.Created || e.ChangeType == SyncItemChange.ChangeType.Changed);
		}

		[Fact]
		public void WatchedChangesReachTheDestination() {
			string source = TestFiles.Folder(), destination = TestFiles.Folder();
			TestFiles.Write(source, "old.txt", "old");
			ISyncTarget sourceTarget = SyncTarget.Get(Configuration, true, new Uri(source));
			Synchronizer synchronizer = Join(sourceTarget, SyncTarget.Get(Configuration, false, new Uri(destination)), new List<SyncItemEventArgs>());
			// Connecting before Sync starts the watcher, so the writes below are recorded.
			sourceTarget.Connect();
			try {
				synchronizer.Sync();
				TestFiles.Write(source, "new.txt", "new");
				// Rewriting an existing file is expected to arrive as a change, not as a creation.
				TestFiles.Write(source, "old.txt", "changed");

				TestFiles.ApplyUntil(synchronizer, () => Read(destination, "new.txt") == "new" && Read(destination, "old.txt") == "changed");
				Assert.Equal("new", Read(destination, "new.txt"));
				Assert.Equal("changed", Read(destination, "old.txt"));
			} finally {
				sourceTarget.Disconnect();
			}
		}

		/// <summary>
		/// Returns null for a missing file, so the polling condition is false instead of throwing.
		/// </summary>
		private static string Read(string root, string path) {
			return File.Exists(Path.Combine(root, path)) ? File.ReadAllText(Path.Combine(root, path)) : null;
		}

		[Fact]
		public void StartWithoutThreeArgumentsPrintsTheUsage() {
			// The console is redirected to capture the usage text and restored in finally even
			// when the assertion fails. Two arguments instead of three make Main return 1.
			TextWriter console = Console.Out;
			StringWriter output = new StringWriter();
			Console.SetOut(output);
			try {
				Assert.Equal(1, Program.Main(new[] { "DordaTra.ini", "/tmp" }));
			} finally {
				Console.SetOut(console);
			}
			Assert.Contains("Usage: DordaTra <configuration.ini> <source-uri> <destination-uri>", output.ToString());
		}
	}
}
