/*
 * Exposes a local directory tree as a sync target, addressing items by slash-separated paths
 * relative to the target directory and mapping them to and from disk paths through GetFilePath and
 * GetSyncPath. Connect starts a FileSystemWatcher whose handlers, running on other threads, append
 * SyncItemChange entries to a shared list under a lock, and GetItemChanges drains that list.
 * Directory and file modes come from the optional modes configuration section, with execute mode
 * chosen by file suffix. Browsing, reading and writing go straight to the file system, and the
 * target reports itself as not cachable.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace DordaTra.SyncTargets {
    [DebuggerDisplay("{Target}")]
    public class SyncTargetFile : ISyncTarget {
        /// <summary>
        /// Suffixes that give a file ModeFileExecute; empty unless configured, so by default every
        /// file gets ModeFile.
        /// </summary>
        private readonly string[] FileTypesExecute = new string[] { };
        private readonly bool IsSource;

        /// <summary>
        /// Each mode stays 0 when its modes key is absent.
        /// </summary>
        private readonly uint ModeDirectory;
        private readonly uint ModeFile;
        private readonly uint ModeFileExecute;
        private readonly Uri Target;

        /// <summary>
        /// Shared between watcher event threads and GetItemChanges; every access locks this list.
        /// </summary>
        private List<SyncItemChange> Changes = new List<SyncItemChange>();

        private FileSystemWatcher Watcher;

        internal SyncTargetFile(IniFile configuration, bool isSource, Uri target) {
            if (target.Scheme != Uri.UriSchemeFile)
                throw new ArgumentException("Only file: URIs are supported by this Sync Target.", "target");

            IsSource = isSource;
            Target = target;

            // Parsed as octal, so "755" becomes 7*64+5*8+5 = 493; a string with non-octal digits
            // throws FormatException.
            if (configuration.Contains("modes") && configuration["modes"].Contains("modedirectory"))
                ModeDirectory = Convert.ToUInt32(configuration["modes"]["modedirectory"], 8);
            if (configuration.Contains("modes") && configuration["modes"].Contains("modefile"))
                ModeFile = Convert.ToUInt32(configuration["modes"]["modefile"], 8);
            if (configuration.Contains("modes") && configuration["modes"].Contains("modefileexecute"))
                ModeFileExecute = Convert.ToUInt32(configuration["modes"]["modefileexecute"], 8);

            if (configuration.Contains("modes") && configuration["modes"].Contains("filetypesexecute")) {
                // Comma-separated suffixes, trimmed so ".sh, .py" yields ".sh" and ".py".
                var types = configuration["modes"]["filetypesexecute"].Split(',');
                FileTypesExecute = types.Select(s => s.Trim()).ToArray();
            }
        }

        #region Sync Target

        public string GetName() {
            return Target.LocalPath;
        }

        public bool IsCachable() {
            return false;
        }

        public void Connect() {
            // One watcher per instance; changes are only recorded between Connect and Disconnect.
            if (Watcher != null)
                throw new InvalidOperationException("Cannot connect sync target which is already connected.");

            Watcher = new FileSystemWatcher(Target.LocalPath);
            Watcher.IncludeSubdirectories = true;
            Watcher.Created += watcher_Created;
            Watcher.Changed += watcher_Changed;
            Watcher.Deleted += watcher_Deleted;
            Watcher.Renamed += watcher_Renamed;
            // Name filters report creates, deletes and renames, while size and last-write filters
            // drive Changed events.
            Watcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size |
                                   NotifyFilters.LastWrite;
            // Enlarges the event buffer a hundredfold (8192 bytes by default becomes 819200),
            // making bursts of changes less likely to overflow and drop notifications.
            Watcher.InternalBufferSize *= 100;
            Watcher.EnableRaisingEvents = true;
        }

        public void Disconnect() {
            if (Watcher == null)
                throw new InvalidOperationException("Cannot disconnect sync target which is already disconnected.");

            // Events stop before disposal; changes already queued stay in Changes for a later
            // GetItemChanges.
            Watcher.EnableRaisingEvents = false;
            Watcher.Dispose();
            Watcher = null;
        }

        private void watcher_Created(object sender, FileSystemEventArgs e) {
            lock (Changes) {
                Changes.Add(new SyncItemChange(SyncItemChange.ChangeType.Created, GetSyncItem(e.FullPath)));
                // A new directory can arrive already populated, so every entry beneath it is also
                // queued as created, after the directory itself.
                if (Directory.Exists(e.FullPath))
                    foreach (string entry in Directory.EnumerateFileSystemEntries(e.FullPath, "*", SearchOption.AllDirectories))
                    {
                        Changes.Add(new SyncItemChange(SyncItemChange.ChangeType.Created, GetSyncItem(entry)));
                    }
            }
            Console.WriteLine("Created: {0}", e.FullPath);
        }

        private void watcher_Changed(object sender, FileSystemEventArgs e) {
            // For some reason, changing the name of a folder triggers both a rename event
            // and a change event for the directory. So, we need to support that.
            if (Directory.Exists(e.FullPath))
                return;

            lock (Changes)
                Changes.Add(new SyncItemChange(SyncItemChange.ChangeType.Changed, GetSyncItem(e.FullPath)));
            Console.WriteLine("Changed: {0}", e.FullPath);
        }

        private void watcher_Deleted(object sender, FileSystemEventArgs e) {
            // The entry no longer exists on disk, so only its relative path is recorded rather
            // than an item with mode and time.
            lock (Changes)
                Changes.Add(new SyncItemChange(SyncItemChange.ChangeType.Deleted, GetSyncPath(e.FullPath)));
            Console.WriteLine("Deleted: {0}", e.FullPath);
        }

        private void watcher_Renamed(object sender, RenamedEventArgs e) {
            // The old location is gone and recorded as a path; the new one is read from disk as a
            // full item.
            lock (Changes)
                Changes.Add(new SyncItemChange(SyncItemChange.ChangeType.Renamed, GetSyncPath(e.OldFullPath),
                                               GetSyncItem(e.FullPath)));
            Console.WriteLine("Renamed: {0} from {1}", e.FullPath, e.OldFullPath);
        }


        public SyncItemChange[] GetItemChanges() {
            SyncItemChange[] changes;
            // Copying and clearing under one lock means an event arriving meanwhile is neither
            // lost nor returned twice.
            lock (Changes) {
                changes = Changes.ToArray();
                Changes.Clear();
            }

            return changes;
        }

        public SyncItem GetRootItem() {
            // The empty path maps back to the target directory itself through GetFilePath.
            return new SyncItem("", "", ModeDirectory);
        }

        /// <summary>
        /// Takes a relative path; anything that is not an existing directory is described as a file
        /// with its last write time.
        /// </summary>
        public SyncItem GetItem(string fullPath) {
            if (Directory.Exists(GetFilePath(fullPath)))
                return new SyncItem(Path.GetFileName(fullPath), fullPath, ModeDirectory);
            return new SyncItem(Path.GetFileName(fullPath), fullPath,
                                IsFileExecute(GetFilePath(fullPath)) ? ModeFileExecute : ModeFile,
                                File.GetLastWriteTimeUtc(GetFilePath(fullPath)));
        }

        public SyncItem[] GetChildItems(SyncItem container) {
            // Lists direct children only, turning each disk path back into a relative path through
            // GetSyncPath.
            string fullPath = GetFilePath(container);
            return
                Directory.GetFileSystemEntries(fullPath)
                         .Select(p =>
                                 Directory.Exists(p)
                                     ? new SyncItem(Path.GetFileName(p), GetSyncPath(p), ModeDirectory)
                                     : new SyncItem(Path.GetFileName(p), GetSyncPath(p),
                                                    IsFileExecute(p) ? ModeFileExecute : ModeFile,
                                                    File.GetLastWriteTimeUtc(p))
                         ).ToArray();
        }

        public void AddChildItem(SyncItem item, Stream contents) {
            // An existing directory is left as it is; files go through SetItemContents, which
            // overwrites any existing file.
            if (item.Directory) {
                if (!Directory.Exists(GetFilePath(item)))
                    Directory.CreateDirectory(GetFilePath(item));
            }
            else
                SetItemContents(item, contents);
        }

        public void RemoveChildItem(SyncItem item) {
            throw new NotSupportedException();
        }

        public void RenameChildItem(SyncItem oldItem, SyncItem newItem) {
            throw new NotSupportedException();
        }

        public Stream GetItemContents(SyncItem item) {
            // Directories have no contents and yield null; the caller owns and must dispose the
            // returned stream.
            if (item.Directory)
                return null;
            return File.OpenRead(GetFilePath(item));
        }

        public void SetItemContents(SyncItem item, Stream contents) {
            if (item.Directory)
                return;
            // Takes ownership of contents and disposes it; File.Create truncates an existing file.
            using (Stream instream = contents) {
                using (FileStream outstream = File.Create(GetFilePath(item))) {
                    instream.CopyTo(outstream);
                }
            }
            // Set after the output stream is closed so the write itself cannot move the timestamp
            // past the item's Modified time.
            File.SetLastWriteTimeUtc(GetFilePath(item), item.Modified.UtcDateTime);
        }

        #endregion

        /// <summary>
        /// Same result as GetItem, but for absolute paths coming from watcher events.
        /// </summary>
        private SyncItem GetSyncItem(string fullPath) {
            if (Directory.Exists(fullPath))
                return new SyncItem(Path.GetFileName(fullPath), GetSyncPath(fullPath), ModeDirectory);
            return new SyncItem(Path.GetFileName(fullPath), GetSyncPath(fullPath),
                                IsFileExecute(fullPath) ? ModeFileExecute : ModeFile,
                                File.GetLastWriteTimeUtc(fullPath));
        }

        private string GetSyncPath(string filePath) {
            string root = Target.LocalPath;
            // The prefix test ignores case. With root C:\data\ and C:\data\sub\a.txt, the
            // 8-character prefix matches, backslashes become slashes and sub/a.txt remains; paths
            // outside the root throw InvalidDataException.
            if (filePath.Length < root.Length || filePath.Substring(0, root.Length).ToLowerInvariant() != root.ToLowerInvariant())
                throw new InvalidDataException("Path '"+filePath+"' cannot be resolved relative to root '"+root+"'.");
            filePath = filePath.Replace('\\', '/');
            return filePath.Substring(root.Length);
        }

        private string GetFilePath(SyncItem item) {
            return GetFilePath(item.FullPath);
        }

        private string GetFilePath(string fullPath) {
            // Inverse of GetSyncPath: sub/a.txt becomes C:\data\sub\a.txt when the separator is a
            // backslash.
            return Path.Combine(Target.LocalPath, fullPath.Replace('/', Path.DirectorySeparatorChar));
        }

        private bool IsFileExecute(string file) {
            // Case-sensitive suffix match, so ".sh" matches run.sh but not RUN.SH; false for every
            // file when no types are configured.
            return FileTypesExecute.Any(type => file.EndsWith(type));
        }
    }
}
