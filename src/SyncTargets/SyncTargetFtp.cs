/*
 * Exposes an FTP server as a sync target, with one FtpWebRequest per operation, so Connect and
 * Disconnect do nothing. When a dirurl is configured, an HTTP endpoint supplies listings as lines
 * of decimal mode, mtime seconds and name. Otherwise the code combines plain name listings,
 * Unix-style detailed listings and per-file timestamp queries. Uploads can be throttled and
 * stripped of carriage returns. After writing, optional mtimeurl and modeurl HTTP calls apply the
 * timestamp and permissions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;

namespace DordaTra.SyncTargets {
	[System.Diagnostics.DebuggerDisplay("{Target}")]
	public class SyncTargetFtp : ISyncTarget {
		private readonly bool IsSource;
		private readonly Uri Target;

		/// <summary>
		/// Optional HTTP URL templates from the [ftp] section. The methods that use them substitute
		/// $path, $mtime and $mode, and null turns the feature off.
		/// </summary>
		private readonly string MTimeURL;
		private readonly string ModeURL;
		private readonly string DirURL;

		/// <summary>
		/// Name suffixes treated as text for carriage-return stripping; empty by default, so no
		/// file is stripped unless filetypestext is set.
		/// </summary>
		private readonly string[] FileTypesText = new string[0];
		/// <summary>
		/// Upload cap in bytes per second. The default of 0, which is also the value TryParse
		/// leaves on bad input, means no throttling.
		/// </summary>
		private readonly int Bandwidth;

		private List<SyncItem> Changes = new List<SyncItem>();

		internal SyncTargetFtp(IniFile configuration, bool isSource, Uri target) {
			// Only ftp: URIs pass; any other scheme throws before the configuration is read.
			if (target.Scheme != Uri.UriSchemeFtp) { throw new ArgumentException("Only ftp: URIs are supported by this Sync Target.", "target"); }
			IsSource = isSource;

			Target = target;

			MTimeURL = configuration.Contains("ftp") && configuration["ftp"].Contains("mtimeurl")   ? configuration["ftp"]["mtimeurl"] : null;
			ModeURL  = configuration.Contains("ftp") && configuration["ftp"].Contains("modeurl")    ? configuration["ftp"]["modeurl"]  : null;
			DirURL   = configuration.Contains("ftp") && configuration["ftp"].Contains("dirurl")     ? configuration["ftp"]["dirurl"]   : null;
			if (configuration.Contains("ftp") && configuration["ftp"].Contains("filetypestext")) {
				// A value like "txt, .html" becomes the suffixes "txt" and ".html" after trimming.
				FileTypesText = configuration["ftp"]["filetypestext"].Split(',').Select(s => s.Trim()).ToArray();
			}
			if (configuration.Contains("ftp") && configuration["ftp"].Contains("bandwidth")) {
				Int32.TryParse(configuration["ftp"]["bandwidth"], out Bandwidth);
			}
		}

		public string GetName() {
			// Builds the display name from scheme, host, port and path only, leaving out user info
			// such as credentials embedded in the URI.
			return Target.GetComponents(UriComponents.Scheme | UriComponents.Host | UriComponents.Port | UriComponents.Path, UriFormat.SafeUnescaped);
		}

		public bool IsCachable() {
			return true;
		}
		public void Connect() {
			// Ignored
		}
		public void Disconnect() {
			// Ignored
		}

		/// <summary>
		/// Always returns an empty array.
		/// </summary>
		public SyncItemChange[] GetItemChanges() {
			return new SyncItemChange[0];
		}
		public SyncItem GetRootItem() {
			if (DirURL != null) {
				WebRequest request = WebRequest.Create(DirURL.Replace("$path", ""));
				using (WebResponse response = request.GetResponse())
				using (var strmReader = new StreamReader(response.GetResponseStream())) {
					while (!strmReader.EndOfStream) {
						// Splitting into at most three parts keeps spaces inside the name. A
						// trailing slash marks a directory and is removed before comparing; the
						// "." line carries the listed directory's own mode.
						String[] seglist = strmReader.ReadLine().Split(new[] { ' ' }, 3);
						UInt32 mode    = UInt32.Parse(seglist[0]);
						String name    = seglist[2];
						bool   rfolder = name.EndsWith("/");
						if (rfolder)                name = name.Substring(0, name.Length-1);
						if (name == ".") { return new SyncItem("", "", mode); } // Root
					}
				}
			} else {
				// Appending -a puts -a in the listing path. The code relies on the result
				// containing a "." entry, whose permission column gives the root's mode.
				FtpWebRequest request  = (FtpWebRequest)WebRequest.Create(Target + "-a");
				request.Method         = WebRequestMethods.Ftp.ListDirectoryDetails;
				using (FtpWebResponse response = (FtpWebResponse)request.GetResponse())
				using (var strmReader = new StreamReader(response.GetResponseStream())) {
					while (!strmReader.EndOfStream) {
						String line = strmReader.ReadLine();
						// The name is what follows the eighth column of Unix LIST output; lines
						// with fewer columns throw.
						String name = line.Split(new[] { ' ' }, 9, StringSplitOptions.RemoveEmptyEntries)[8];
						if (name == ".") { return new SyncItem("", "", ParseUnixMode(line.Substring(0, 10))); } // Root
					}
				}
			}
			// When no "." line appears, the root is still returned, with mode 0.
			return new SyncItem("", "", 0);
		}
		public SyncItem GetItem(string fullPath) {
			// An empty path means the root, which has its own lookup.
			if (fullPath.Length == 0) { return GetRootItem(); }
			String[] segments = fullPath.Split('/');
			String   shortName = segments.Last();
			if (DirURL != null) {
				HttpWebRequest request = (HttpWebRequest)WebRequest.Create(DirURL.Replace("$path", Uri.EscapeDataString(fullPath)));
				request.UserAgent = "MIVOTRO/DirectorySync";
				using (WebResponse response = request.GetResponse())
				using (var strmReader = new StreamReader(response.GetResponseStream())) {
					while (!strmReader.EndOfStream) {
						String[]       seglist = strmReader.ReadLine().Split(new[] { ' ' }, 3);
						UInt32         mode    = UInt32.Parse(seglist[0]);
						// The second field is unsigned seconds; adding the constant and scaling by
						// ticks per second yields a UTC DateTimeOffset.
						DateTimeOffset time    = new DateTimeOffset((UInt32.Parse(seglist[1]) + 62135596800)*TimeSpan.TicksPerSecond, TimeSpan.Zero);
						String         name    = seglist[2];
						bool           rfolder = name.EndsWith("/");
						if (rfolder)               name = name.Substring(0, name.Length-1);
						// The first line named like the item, or ".", decides the result: a
						// trailing slash makes a directory, otherwise a file with that timestamp.
						// If no line matches, the method returns null.
						if (name == shortName || name == ".") { if (rfolder) return new SyncItem(shortName, fullPath, mode); else return new SyncItem(shortName, fullPath, mode, time); }
					}
				}
			} else {
				// Lists the parent directory: for "a/b/c" the segments before the last join to
				// "a/b", so the URL is Target + "a/b/-a".
				String listingUrl = Target + String.Join("/", segments, 0, segments.Length - 1) + "/-a"; // Directory Listing

				// Check if it's there first
				bool check = false;
				try {
					FtpWebRequest request = (FtpWebRequest)WebRequest.Create(listingUrl);
					request.Method        = WebRequestMethods.Ftp.ListDirectory;
					using (FtpWebResponse response = (FtpWebResponse)request.GetResponse())
					using (var strmReader = new StreamReader(response.GetResponseStream())) {
						while (!strmReader.EndOfStream) {
							String line = strmReader.ReadLine();
							if (line == ".")  { continue; } // Skip pass-by
							if (line == "..") { continue; } // Skip parent
							if (line == shortName) { check = true; }
						}
					}
					// A name absent from the plain listing means the item does not exist, so null
					// is returned without fetching the detailed listing.
					if (!check) { return null; }

					SyncItem result = null;
					UInt32   mode   = 0;

					request        = (FtpWebRequest)WebRequest.Create(listingUrl);
					request.Method = WebRequestMethods.Ftp.ListDirectoryDetails;
					using (FtpWebResponse response = (FtpWebResponse)request.GetResponse())
					using (var strmReader = new StreamReader(response.GetResponseStream())) {
						while (!strmReader.EndOfStream) {
							String line = strmReader.ReadLine();
							String name = line.Split(new[] { ' ' }, 9, StringSplitOptions.RemoveEmptyEntries)[8];
							if (name == ".")  { continue; } // Skip pass-by
							if (name == "..") { continue; } // Skip parent
							// A "d" type character makes the match a directory item; any other
							// type keeps only its permission bits for the file built below.
							if (name == shortName && line.StartsWith("d")) { result = new SyncItem(name, fullPath, ParseUnixMode(line.Substring(0, 10))); } // Directory
							else if (name == shortName)  { mode   = ParseUnixMode(line.Substring(0, 10)); } // A normal file, hopefully
						}
					}

					// Files need a separate timestamp query because dates in the detailed listing
					// are not parsed. The mode stays 0 if no detailed line matched.
					if (result == null) {
						request = (FtpWebRequest)WebRequest.Create(Target + fullPath);
						request.Method = WebRequestMethods.Ftp.GetDateTimestamp;
						using ( FtpWebResponse response2 = (FtpWebResponse)request.GetResponse())
							result = new SyncItem(shortName, fullPath, mode, response2.LastModified);
					}
					return result;
				} catch (WebException) {}
			}
			return null;
		}
		public SyncItem[] GetChildItems(SyncItem container) {
			String cpath = container.FullPath;
			// cpath is the prefix for child paths: "a/b" becomes "a/b/", so child "c" gets
			// "a/b/c", while the root's empty path stays empty.
			if (cpath.Length > 0) cpath += "/";

			if (DirURL != null) {
				List<SyncItem> resultList = new List<SyncItem>();
				HttpWebRequest request = (HttpWebRequest)WebRequest.Create(DirURL.Replace("$path", Uri.EscapeDataString(container.FullPath)));
				request.UserAgent = "MIVOTRO/DirectorySync";
				using (WebResponse response = request.GetResponse())
				using (var strmReader = new StreamReader(response.GetResponseStream())) {
					while (!strmReader.EndOfStream) {
						String[]       seglist = strmReader.ReadLine().Split(new[] { ' ' }, 3);
						UInt32         mode    = UInt32.Parse(seglist[0]);
						DateTimeOffset time    = new DateTimeOffset((UInt32.Parse(seglist[1]) + 62135596800)*TimeSpan.TicksPerSecond, TimeSpan.Zero);
						String         name    = seglist[2];
						bool           rfolder = name.EndsWith("/");
						if (rfolder)               name = name.Substring(0, name.Length-1);
						if (name == "." || name == "..") { continue; }
						if (rfolder) resultList.Add(new SyncItem(name, cpath + name, mode));
						else         resultList.Add(new SyncItem(name, cpath + name, mode, time));
                        }
                    }
				return resultList.ToArray();
			} else {
				// The root lists Target + "-a"; any other container lists Target + path + "/-a".
				String listingUrl    = Target + container.FullPath + (container.FullPath.Length > 0 ? "/-a" : "-a");
				// The plain listing gathers every child name first. The detailed pass then removes
				// directories and non-file entries, leaving only file names in flist.
				List<String> flist   = new List<String>();
				FtpWebRequest request = (FtpWebRequest)WebRequest.Create(listingUrl);
				request.Method        = WebRequestMethods.Ftp.ListDirectory;
				using (FtpWebResponse response = (FtpWebResponse)request.GetResponse())
				using (var strmReader = new StreamReader(response.GetResponseStream())) {
					while (!strmReader.EndOfStream) {
						String line = strmReader.ReadLine();
						if (line == ".")  { continue; } // Skip pass-by
						if (line == "..") { continue; } // Skip parent
						flist.Add(line);
					}
				}
			
				List<SyncItem>            returnList = new List<SyncItem>(flist.Count);
				Dictionary<String, UInt32> fileModes = new Dictionary<String, UInt32>(flist.Count);
				request                      = (FtpWebRequest)WebRequest.Create(listingUrl);
				request.Method               = WebRequestMethods.Ftp.ListDirectoryDetails;
				using (FtpWebResponse response = (FtpWebResponse)request.GetResponse())
				using (var strmReader = new StreamReader(response.GetResponseStream())) {
					while (!strmReader.EndOfStream) {
						String line = strmReader.ReadLine();
						String name = line.Split(new[] { ' ' }, 9, StringSplitOptions.RemoveEmptyEntries)[8];
						if (name == ".")  { continue; } // Skip pass-by
						if (name == "..") { continue; } // Skip parent
						if (flist.Contains(name) &&  line.StartsWith("d")) { returnList.Add(new SyncItem(name, cpath + name, ParseUnixMode(line.Substring(0, 10)))); flist.Remove(name); } // Directory
						else if (line.StartsWith("-")) { fileModes[name] = ParseUnixMode(line.Substring(0, 10)); } // File
						else {
							Console.WriteLine("Ignoring non-directory, non-file item: {0}", name);
							flist.Remove(name);
						}
					}
				}
			
				// Each remaining name gets a timestamp query. Its mode must have been recorded
				// from a "-" line, or the dictionary lookup throws KeyNotFoundException.
				foreach (String s in flist) { // Files shouldn't return from above, so check for them here
					request = (FtpWebRequest)WebRequest.Create(Target + cpath + Uri.EscapeDataString(s));
					request.Method = WebRequestMethods.Ftp.GetDateTimestamp;
					using ( FtpWebResponse response = (FtpWebResponse)request.GetResponse())
						returnList.Add(new SyncItem(s, cpath + s, fileModes[s], response.LastModified));
				}

				return returnList.ToArray();
			}
		}

		public void AddChildItem(SyncItem item, Stream contents) {
			// Directories are created empty with MakeDirectory, and contents is ignored; files go
			// through the full upload path.
			if (item.Directory) {
				FtpWebRequest request = (FtpWebRequest)WebRequest.Create(Target + Uri.EscapeDataString(item.FullPath));
				request.Method        = WebRequestMethods.Ftp.MakeDirectory;
				using (request.GetResponse()) { } // Ignored
			} else {
				SetItemContents(item, contents);
			}
		}
		public void RemoveChildItem(SyncItem item) {
			if (item.Directory) {
				// Children are removed depth-first because RemoveDirectory needs the directory to
				// be empty.
				foreach (SyncItem s in GetChildItems(item)) { RemoveChildItem(s); }
				FtpWebRequest request = (FtpWebRequest)WebRequest.Create(Target + Uri.EscapeDataString(item.FullPath));
				request.Method        = WebRequestMethods.Ftp.RemoveDirectory;
				using (request.GetResponse()) { } // Ignored
			} else {
				FtpWebRequest request = (FtpWebRequest)WebRequest.Create(Target + Uri.EscapeDataString(item.FullPath));
				request.Method        = WebRequestMethods.Ftp.DeleteFile;
				using (request.GetResponse()) { } // Ignored
			}
		}
		public void RenameChildItem(SyncItem oldItem, SyncItem newItem) {
			FtpWebRequest request  = (FtpWebRequest)WebRequest.Create(Target + "%2E/" + Uri.EscapeDataString(oldItem.FullPath));
			request.Method         = WebRequestMethods.Ftp.Rename;
			// RenameTo gets only the new item's short name, not its full path.
			request.RenameTo       = newItem.Name;
			using (request.GetResponse()) { } // Ignored
		}
		public Stream GetItemContents(SyncItem item) {
			// Directories have no contents and yield null.
			if (item.Directory) { return null; }
			FtpWebRequest request = (FtpWebRequest)WebRequest.Create(Target + Uri.EscapeDataString(item.FullPath));
			request.Method = WebRequestMethods.Ftp.DownloadFile;
			// The response is not disposed here; the returned stream stays open until the caller
			// disposes it.
			WebResponse response = request.GetResponse();
			return response.GetResponseStream();
		}
		public void SetItemContents(SyncItem item, Stream contents) {
			// A null contents skips the upload and the mtime call but still applies the mode, so
			// mode-only updates are possible.
			if (contents != null) {
				// The using disposes the caller's stream, so this method takes ownership of
				// contents.
				using (Stream instream = contents) {
					FtpWebRequest request = (FtpWebRequest)WebRequest.Create(Target + Uri.EscapeDataString(item.FullPath));
					request.Method        = WebRequestMethods.Ftp.UploadFile;
					using (Stream outstream = request.GetRequestStream()) {
						if (Bandwidth > 0) {
							// Throttling reads chunks of a tenth of Bandwidth and sleeps 100 ms
							// after each. Bandwidth 50000 gives 5000-byte chunks, about ten per
							// second, or roughly 50000 bytes per second.
							byte[] buffer = new byte[Bandwidth / 10];
							int    last;
							while ((last = instream.Read(buffer, 0, buffer.Length)) > 0) {
								int  skip = 0;
								// For text-type names, each carriage return is dropped by writing
								// only the spans between them. The find < last test ignores
								// matches in stale bytes left past this read.
								int find  = IsFileText(item.Name) ? Array.IndexOf(buffer, (byte)'\r') : -1;
								while (find != -1 && find < last) {
									outstream.Write(buffer, skip, find - skip);
									skip  = find+1;
									find  = Array.IndexOf(buffer, (byte)'\r', skip);
								}
								if (skip < last) { outstream.Write(buffer, skip, last-skip); }
								System.Threading.Thread.Sleep(1000/10);
							}
						} else {
							instream.CopyTo(outstream);
						}
					}
					using (request.GetResponse()) { } // Ignored
				}

				if (MTimeURL != null) {
					// $mtime is the item's Modified as seconds since the Unix epoch, formatted
					// with the invariant culture so the decimal separator is a dot.
					HttpWebRequest request        = (HttpWebRequest)WebRequest.Create(MTimeURL.Replace("$path", Uri.EscapeDataString(item.FullPath)).Replace("$mtime", (item.Modified - UnixEpoch).TotalSeconds.ToString(System.Globalization.CultureInfo.InvariantCulture)));
					request.UserAgent             = "MIVOTRO/DirectorySync";
					using (WebResponse response = request.GetResponse()) { }
				}
			}

			if (ModeURL != null) {
				// $mode is the octal text of Mode, so 493 becomes "755".
				HttpWebRequest request        = (HttpWebRequest)WebRequest.Create(ModeURL.Replace("$path", Uri.EscapeDataString(item.FullPath)).Replace("$mode", Convert.ToString(item.Mode, 8)));
				request.UserAgent             = "MIVOTRO/DirectorySync";
				using (WebResponse response = request.GetResponse()) { }
			}
		}

		private bool IsFileText(string file) {
			// Suffix match on the name: ".txt" in FileTypesText marks "notes.txt" as text.
			return FileTypesText.Any(type => file.EndsWith(type));
		}

		private static readonly DateTimeOffset UnixEpoch = new DateTimeOffset(1970, 1, 1, 0, 0, 0, TimeSpan.Zero);

		/// <summary>
		/// Skips the type character and folds each rwx triplet into one octal digit: "drwxr-xr-x"
		/// gives 7, 5, 5, or 0755 (493). Letters such as s or t in the execute position add
		/// nothing.
		/// </summary>
		public static UInt32 ParseUnixMode(string modeString) {
			UInt32 result = 0;
			for (int i = 1; i < modeString.Length; i += 3) {
				result <<= 3;
				if (modeString[i  ] == 'r') result += 4;
				if (modeString[i+1] == 'w') result += 2;
				if (modeString[i+2] == 'x') result += 1;
			}
			return result;
		}
	}
}
