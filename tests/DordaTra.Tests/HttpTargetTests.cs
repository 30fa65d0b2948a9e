/*
 * Syncs through the HTTP stub in both directions: a local folder to an HTTP destination, then an
 * HTTP source to a local folder. Each test reads the results straight from the stub's folder or
 * the local destination.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DordaTra.SyncTargets;
using Xunit;

namespace DordaTra.Tests {
	public class HttpTargetTests {
		private const string Modes = "[modes]\nmodedirectory = 755\nmodefile = 640\n";

		[Fact]
		public void LocalFolderSyncsToTheRolesHttpSection() {
			using (HttpStub stub = new HttpStub()) {
				// The plain [http] section points at port 1, where the test starts nothing, so the
				// files can reach the stub only if the destination:http section is used.
				IniFile configuration = TestFiles.Configuration(Modes +
					"[http]\ndirurl = http://127.0.0.1:1/dir?path=$path\nseturl = http://127.0.0.1:1/set?path=$path\n" +
					stub.Section("destination:http"));
				string source = TestFiles.Folder();
				TestFiles.Write(source, "a.txt", "top");
				TestFiles.Write(source, "sub/b.txt", "below");
				ISyncTarget destination = SyncTarget.Get(configuration, false, new Uri(stub.Url("")));
				var events = new List<SyncItemEventArgs>();
				Synchronizer synchronizer = new Synchronizer(SyncTarget.Get(configuration, true, new Uri(source)), destination);
				synchronizer.ItemSynced += (sender, e) => events.Add(e);

				synchronizer.Sync();

				Assert.Equal("top", File.ReadAllText(Path.Combine(stub.Root, "a.txt")));
				Assert.Equal("below", File.ReadAllText(Path.Combine(stub.Root, "sub/b.txt")));
				// 416 is octal 640, the configured file mode.
				Assert.Equal(416u, destination.GetChildItems(destination.GetRootItem()).Single(i => i.Name == "a.txt").Mode);
				Assert.Equal("sub", destination.GetItem("sub").Name);

				events.Clear();
				synchronizer.Sync();
				Assert.DoesNotContain(events, e => e.ChangeType == SyncItemChange.ChangeType.Created || e.ChangeType == SyncItemChange.ChangeType.Changed);

				// Once the source file is gone, the next Sync must delete it from the stub's
				// folder.
				File.Delete(Path.Combine(source, "sub/b.txt"));
				synchronizer.Sync();
				Assert.False(File.Exists(Path.Combine(stub.Root, "sub/b.txt")));
			}
		}

		[Fact]
		public void HttpSourceSyncsIntoALocalFolder() {
			using (HttpStub stub = new HttpStub()) {
				IniFile configuration = TestFiles.Configuration(Modes + stub.Section("source:http"));
				TestFiles.Write(stub.Root, "a.txt", "served");
				TestFiles.Write(stub.Root, "sub/b.txt", "served below");
				string destination = TestFiles.Folder();

				// Reversed roles: the stub is the source and a local folder the destination.
				new Synchronizer(SyncTarget.Get(configuration, true, new Uri(stub.Url(""))),
				                 SyncTarget.Get(configuration, false, new Uri(destination))).Sync();

				Assert.Equal("served", File.ReadAllText(Path.Combine(destination, "a.txt")));
				Assert.Equal("served below", File.ReadAllText(Path.Combine(destination, "sub/b.txt")));
			}
		}
	}
}
