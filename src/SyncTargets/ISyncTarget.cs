/*
 * Contract every sync endpoint implements: a name and cache flag, connection lifetime, draining
 * queued changes, browsing items from a root, and adding, removing, renaming, reading and writing
 * contents.
 */
using System.IO;

namespace DordaTra.SyncTargets {
    public interface ISyncTarget {
        string GetName();
        bool IsCachable();

        void Connect();
        void Disconnect();

        SyncItemChange[] GetItemChanges();

        SyncItem GetRootItem();
        SyncItem GetItem(string fullPath);
        SyncItem[] GetChildItems(SyncItem container);

        void AddChildItem(SyncItem item, Stream contents);
        void RemoveChildItem(SyncItem item);
        void RenameChildItem(SyncItem oldItem, SyncItem newItem);

        Stream GetItemContents(SyncItem item);
        void SetItemContents(SyncItem item, Stream contents);
    }
}
