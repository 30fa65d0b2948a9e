/*
 * Sync walks the source and destination trees together from their roots, records each destination
 * item it lists in Items, removes destination items with no source item of the same name and kind,
 * adds the missing ones and rewrites files whose times differ by a second or more. ApplyChanges
 * then replays the source's change records, finding the destination items to delete or rename
 * either live or in Items. Every action passes through Apply, which catches its exception and
 * raises ItemSynced with the outcome, so one failed item does not stop the rest. For a cachable
 * destination, Sync must run before ApplyChanges, or Items is empty and deletes and renames find
 * nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DordaTra.SyncTargets;

namespace DordaTra {
	/// <summary>
	/// Keeps a destination in step with a source, one way: Sync compares the two trees, and
	/// ApplyChanges passes on the changes that the source has gathered since.
	/// </summary>
	public class Synchronizer {
		public event EventHandler<SyncItemEventArgs> ItemSynced;

		private readonly ISyncTarget Source;
		private readonly ISyncTarget Destination;

		/// <summary>
		/// The destination's items by path, as Sync listed them and as every change since left
		/// them. Read instead of the destination when it is cachable.
		/// </summary>
		private readonly Dictionary<string, SyncItem> Items = new Dictionary<string, SyncItem>();

		public Synchronizer(ISyncTarget source, ISyncTarget destination) {
			Source = source;
			Destination = destination;
		}

		public void Sync() {
			Items.Clear();
			SyncFolder(Source.GetRootItem(), Destination.GetRootItem(), false);
		}

		/// <summary>
		/// When created is true the destination folder was made moments ago, so its listing is
		/// taken as empty without asking the destination, and the source item stands in as the
		/// destination folder.
		/// </summary>
		private void SyncFolder(SyncItem sourceFolder, SyncItem destinationFolder, bool created) {
			OnItemSynced(new SyncItemEventArgs(sourceFolder, SyncItemChange.ChangeType.Loading));
			SyncItem[] sourceItems = Source.GetChildItems(sourceFolder);
			SyncItem[] destinationItems = created ? new SyncItem[0] : Destination.GetChildItems(destinationFolder);
			foreach (SyncItem item in destinationItems)
				Items[item.FullPath] = item;

			// Removals run before additions, so a destination file named like a source folder,
			// which does not match because the kinds differ, is gone before the folder is added.
			foreach (SyncItem item in destinationItems.Where(d => !sourceItems.Any(s => Matches(s, d))))
				Remove(item);

			foreach (SyncItem item in sourceItems) {
				// For a file, a source time of 10:00:01.2 against a destination time of 10:00:00
				// differs by 1.2 seconds and is rewritten, while 10:00:00.7 against 10:00:00 is
				// left alone. Folders are never rewritten, only descended into.
				SyncItem match = destinationItems.FirstOrDefault(d => Matches(item, d));
				if (match == null) {
					// A folder whose creation failed is not descended into, as Add returns false
					// and its children would have nowhere to go.
					if (Add(item) && item.Directory)
						SyncFolder(item, item, true);
				} else if (item.Directory)
					SyncFolder(item, match, false);
				// Remote listings carry whole seconds, so a smaller difference is no change.
				else if (Math.Abs((item.Modified - match.Modified).TotalSeconds) >= 1)
					Set(item);
			}
		}

		/// <summary>
		/// Names are compared with ==, so case counts: "A.txt" and "a.txt" are different items.
		/// </summary>
		private static bool Matches(SyncItem a, SyncItem b) {
			return a.Name == b.Name && a.Directory == b.Directory;
		}

		/// <summary>
		/// A Created folder is added by itself here, without the descent into its contents that
		/// Sync makes.
		/// </summary>
		public void ApplyChanges() {
			foreach (SyncItemChange change in Source.GetItemChanges()) {
				switch (change.Type) {
					case SyncItemChange.ChangeType.Created:
						Add(change.NewItem);
						break;
					case SyncItemChange.ChangeType.Changed:
						Set(change.NewItem);
						break;
					case SyncItemChange.ChangeType.Deleted:
						SyncItem deleted = GetDestinationItem(change.OldItem);
						if (deleted != null)
							Remove(deleted);
						break;
					case SyncItemChange.ChangeType.Renamed:
						SyncItem renamed = GetDestinationItem(change.OldItem);
						if (renamed != null)
							Rename(renamed, change.NewItem);
						break;
				}
			}
		}

		/// <summary>
		/// Returns null when a cachable destination has no entry for the path, and the caller then
		/// skips the change.
		/// </summary>
		private SyncItem GetDestinationItem(string path) {
			if (!Destination.IsCachable())
				return Destination.GetItem(path);
			SyncItem item;
			return Items.TryGetValue(path, out item) ? item : null;
		}

		private bool Add(SyncItem item) {
			return Apply(item, SyncItemChange.ChangeType.Created, () => {
				// Folders have no contents, so the stream is null, which a using statement allows.
				using (Stream contents = item.Directory ? null : Source.GetItemContents(item))
					Destination.AddChildItem(item, contents);
				// The cache is updated only after the upload returns, since an exception skips
				// this line.
				Items[item.FullPath] = item;
			});
		}

		private bool Set(SyncItem item) {
			return Apply(item, SyncItemChange.ChangeType.Changed, () => {
				using (Stream contents = Source.GetItemContents(item))
					Destination.SetItemContents(item, contents);
				Items[item.FullPath] = item;
			});
		}

		private bool Remove(SyncItem item) {
			return Apply(item, SyncItemChange.ChangeType.Deleted, () => {
				Destination.RemoveChildItem(item);
				// Below yields the item's own path and every path under it, so removing a folder
				// drops its whole subtree from the cache.
				foreach (string path in Below(item.FullPath))
					Items.Remove(path);
			});
		}

		private bool Rename(SyncItem oldItem, SyncItem newItem) {
			return Apply(newItem, SyncItemChange.ChangeType.Renamed, () => {
				Destination.RenameChildItem(oldItem, newItem);
				// Below returns an array, so Items can be changed inside the loop. Renaming "sub"
				// to "dir" moves "sub/b.txt" to "dir" + "/b.txt", a new item that keeps name, mode
				// and, for files, the time.
				foreach (string path in Below(oldItem.FullPath)) {
					SyncItem item = Items[path];
					Items.Remove(path);
					string moved = newItem.FullPath + path.Substring(oldItem.FullPath.Length);
					Items[moved] = item.Directory ? new SyncItem(item.Name, moved, item.Mode)
					                              : new SyncItem(item.Name, moved, item.Mode, item.Modified);
				}
				// The loop also rebuilt the renamed item's own entry, and this puts newItem itself
				// there.
				Items[newItem.FullPath] = newItem;
			});
		}

		/// <summary>
		/// The known paths of an item and of all that it holds.
		/// </summary>
		private string[] Below(string path) {
			// The added "/" keeps "sub" from matching "subway/x".
			return Items.Keys.Where(p => p == path || p.StartsWith(path + "/")).ToArray();
		}

		/// <summary>
		/// Any exception counts as a failure: its message is printed, the event still fires, and
		/// the result lets Add decide whether to descend.
		/// </summary>
		private bool Apply(SyncItem item, SyncItemChange.ChangeType changeType, Action action) {
			bool success = false;
			try {
				action();
				success = true;
			} catch (Exception e) {
				Console.WriteLine(e.Message);
			}
			OnItemSynced(new SyncItemEventArgs(item, changeType, success));
			return success;
		}

		private void OnItemSynced(SyncItemEventArgs e) {
			// The handler is copied first so that an unsubscribe between the check and the call
			// cannot leave a null to invoke.
			EventHandler<SyncItemEventArgs> handler = ItemSynced;
			if (handler != null)
				handler(this, e);
		}
	}
}
