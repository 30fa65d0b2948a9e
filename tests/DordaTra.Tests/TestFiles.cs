using System;
using System.IO;

namespace DordaTra.Tests {
	/// <summary>
	/// Temporary folders and configuration files for the tests.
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
	}
}
