using System;
using System.Collections.Generic;
using System.IO;

namespace DordaTra {
	/// <summary>
	/// The configuration: "[section]" lines and "key = value" lines. Blank lines and lines that
	/// start with ';' or '#' are skipped. Sections and keys are found whatever their case.
	/// </summary>
	public class IniFile {
		private readonly Dictionary<string, Section> Sections = new Dictionary<string, Section>(StringComparer.OrdinalIgnoreCase);

		public IniFile(string path) {
			Section section = null;
			foreach (string raw in File.ReadAllLines(path)) {
				string line = raw.Trim();
				if (line.Length == 0 || line.StartsWith(";") || line.StartsWith("#"))
					continue;
				if (line.StartsWith("[") && line.EndsWith("]")) {
					string name = line.Substring(1, line.Length - 2).Trim();
					if (!Sections.TryGetValue(name, out section))
						Sections[name] = section = new Section();
					continue;
				}
				// The value is everything after the first '=', so URL templates keep their own '='.
				int split = line.IndexOf('=');
				if (section != null && split > 0)
					section.Values[line.Substring(0, split).Trim()] = line.Substring(split + 1).Trim();
			}
		}

		public bool Contains(string section) {
			return Sections.ContainsKey(section);
		}

		public Section this[string section] {
			get { return Sections[section]; }
		}

		public class Section {
			internal readonly Dictionary<string, string> Values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

			public bool Contains(string key) {
				return Values.ContainsKey(key);
			}

			public string this[string key] {
				get { return Values[key]; }
			}
		}
	}
}
