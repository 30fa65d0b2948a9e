/*
 * Records one change to a sync item, holding the old item as a path string, the new item as a
 * SyncItem, or both; each constructor leaves the absent side null.
 */
namespace DordaTra.SyncTargets {
	public sealed class SyncItemChange {
		public readonly ChangeType Type;
		public readonly string OldItem;
		public readonly SyncItem NewItem;
		public SyncItemChange(ChangeType type, string oldItem) {
			Type = type;
			OldItem = oldItem;
			NewItem = null;
		}

		public SyncItemChange(ChangeType type, SyncItem newItem) {
			Type = type;
			OldItem = null;
			NewItem = newItem;
		}

		public SyncItemChange(ChangeType type, string oldItem, SyncItem newItem) {
			Type = type;
			OldItem = oldItem;
			NewItem = newItem;
		}

		public enum ChangeType {
			Created, Changed, Deleted, Renamed, Loading
		}

		public override string ToString() {
			// The side that is null picks the format, so a change carrying both sides prints old
			// --> new.
			if (NewItem == null) { return string.Format("<{0}> {1}", Type, OldItem); }
			if (OldItem == null) { return string.Format("<{0}> {1}", Type, NewItem); }
			return string.Format("<{0}> {1} --> {2}", Type, OldItem, NewItem);
		}
	}
}
