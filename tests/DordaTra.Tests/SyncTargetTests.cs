/*
 * Checks that a local folder target gives its items the modes the configuration sets, and that an
 * unknown URI scheme throws an ArgumentException.
 */
using System;
using System.IO;
using System.Linq;
using DordaTra.SyncTargets;
using Xunit;

namespace DordaTra.Tests {
	public class SyncTargetTests {
		[Fact]
		public void FileTargetTakesItsModesFromTheConfiguration() {
			IniFile configuration = TestFiles.Configuration(
				"; modes for the local folder\n[Modes]\nModeDirectory = 755\nmodefile=644\nMODEFILEEXECUTE = 755\nfiletypesexecute = .sh, .py\n");
			string root = TestFiles.Folder();
			TestFiles.Write(root, "plain.txt", "plain");
			TestFiles.Write(root, "run.sh", "#!/bin/sh");
			Directory.CreateDirectory(Path.Combine(root, "folder"));

			ISyncTarget target = SyncTarget.Get(configuration, true, new Uri(root));
			SyncItem[] items = target.GetChildItems(target.GetRootItem());

			Assert.Equal(420u, items.Single(i => i.Name == "plain.txt").Mode);
			Assert.Equal(493u, items.Single(i => i.Name == "run.sh").Mode);
			Assert.Equal(493u, items.Single(i => i.Name == "folder").Mode);
		}

		[Fact]
		public void UnsupportedSchemeIsRefused() {
			IniFile configuration = TestFiles.Configuration("[modes]\n");
			Assert.Throws<ArgumentException>(() => SyncTarget.Get(configuration, true, new Uri("gopher://example/")));
		}
	}
}
