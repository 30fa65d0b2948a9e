/*
 * Immutable description of one synchronized file or directory. The constructor without a timestamp
 * makes a directory with Modified at MinValue; the other makes a file. Equality and hashing use
 * name, path, timestamp and the directory flag, so two items that differ only in Mode compare
 * equal.
 */
using System;
using System.IO;

namespace DordaTra.SyncTargets {
	[Serializable]
	public sealed class SyncItem {
		public readonly string Name;
		public readonly string FullPath;
		public readonly UInt32 Mode;
		public readonly DateTimeOffset Modified;
		public readonly bool Directory;

		public SyncItem(string name, string fullPath, UInt32 mode) {
			Name = name;
			FullPath = fullPath;
			Mode = mode;
			Modified = DateTimeOffset.MinValue;
			Directory = true;
		}

		public SyncItem(string name, string fullPath, UInt32 mode, DateTimeOffset modified) {
			Name = name;
			FullPath = fullPath;
			Mode = mode;
			Modified = modified;
			Directory = false;
		}

		public override string ToString() {
			// Mode is shown as octal by rendering its base-8 digits, reparsing them as decimal and
			// padding to three digits: mode 493 gives "755", printed as 0755.
			return string.Format("\"{1}\" <0{2:D3} {3}>", Name, FullPath, Convert.ToUInt32(Convert.ToString(Mode, 8)), Directory ? "DIRECTORY" : Modified.ToString());
		}

		public override int GetHashCode() {
			return Name.GetHashCode() + FullPath.GetHashCode() + Modified.GetHashCode() + Directory.GetHashCode();
		}

		public override bool Equals(object obj) {
			if (ReferenceEquals(obj, null) || GetType() != obj.GetType()) return false;
			SyncItem syncItem = (SyncItem)obj;
			return Name == syncItem.Name && FullPath == syncItem.FullPath && Modified == syncItem.Modified && Directory == syncItem.Directory;
		}

		public static bool operator ==(SyncItem a, SyncItem  b) {
			if (!ReferenceEquals(a, null)) { return a.Equals(b); }
			return ReferenceEquals(a, b); }

		public static bool operator !=(SyncItem a, SyncItem  b) { return !(a == b); }
	}
}
