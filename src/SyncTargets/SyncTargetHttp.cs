/*
 * Exposes a remote tree reachable over HTTP as a sync target, driving it through four URL
 * templates taken from configuration and filled in per call by string replacement of $path and,
 * for uploads, $mode, $mtime and $type. Listings come from the dirurl template as plain text lines
 * of the form 'mode seconds name', where a name ending in '/' marks a directory; GetRootItem,
 * GetItem and GetChildItems each fetch and parse such a listing. Contents are read through geturl,
 * written by POST to seturl and removed through deleteurl. No state is kept between calls, so
 * Connect and Disconnect do nothing and every operation issues its own request.
 */
namespace DordaTra.SyncTargets
{
    #region Using Directives

    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Net;

    #endregion

    [DebuggerDisplay("{Target}")]
    public class SyncTargetHttp : ISyncTarget
    {
        private readonly bool IsSource;
        private readonly Uri Target;
        /// <summary>
        /// URL templates set by the constructor; each stays null when its key is absent. The
        /// directory methods check DirURL for null and then return a bare root, null or no
        /// children, while the other methods use their template unchecked.
        /// </summary>
        private readonly string GetURL;
        private readonly string SetURL;
        private readonly string DeleteURL;
        private readonly string DirURL;

        /// <summary>
        /// Reference point for the seconds-since-1970 value written into $mtime by SetItemContents.
        /// </summary>
        private static readonly DateTimeOffset UnixEpoch = new DateTimeOffset(1970, 1, 1, 0, 0, 0, TimeSpan.Zero);

        #region Constructor / Destructor

        internal SyncTargetHttp(IniFile configuration, bool isSource, Uri target)
        {
            // Any scheme other than http or https is rejected before the configuration is read.
            if (target.Scheme != Uri.UriSchemeHttp && target.Scheme != Uri.UriSchemeHttps)
            {
                throw new ArgumentException("Only http: and https: URIs are supported by this Sync Target.",
                                            "target");
            }

            IsSource = isSource;
            Target = target;

            // The section is chosen by role: 'source:http' or 'destination:http' when present,
            // else the shared 'http' section; with neither, all four templates stay null.
            var http = configuration.Contains((isSource ? "source" : "destination") + ":http")
                           ? configuration[(isSource ? "source" : "destination") + ":http"]
                           : configuration.Contains("http") ? configuration["http"] : null;
            if (http != null)
            {
                GetURL = http.Contains("geturl") ? http["geturl"] : null;
                SetURL = http.Contains("seturl") ? http["seturl"] : null;
                DeleteURL = http.Contains("deleteurl") ? http["deleteurl"] : null;
                DirURL = http.Contains("dirurl") ? http["dirurl"] : null;
            }
        }

        #endregion

        #region ISyncTarget Members
        public string GetName()
        {
            return Target.GetComponents(UriComponents.Scheme | UriComponents.Host | UriComponents.Port | UriComponents.Path, UriFormat.SafeUnescaped);
        }

        public bool IsCachable()
        {
            return true;
        }

        public void Connect()
        {
        }

        public void Disconnect()
        {
        }

        public SyncItemChange[] GetItemChanges()
        {
            // The endpoints give no change feed, so an empty array is returned every time.
            return new SyncItemChange[0];
        }

        public SyncItem GetRootItem()
        {
            if (DirURL != null)
            {
                // The top level is listed by putting an empty string in place of $path.
                WebRequest request = WebRequest.Create(DirURL.Replace("$path", ""));
                using (WebResponse response = request.GetResponse())
                {
                    using (var reader = new StreamReader(response.GetResponseStream()))
                    {
                        while (!reader.EndOfStream)
                        {
                            // Splitting into at most three fields keeps any spaces inside the
                            // name; the second field, the modification time, is not used for the
                            // root.
                            var fields = reader.ReadLine().Split(new[] { ' ' }, 3);
                            var mode = uint.Parse(fields[0]);
                            var name = fields[2];

                            var isDirectory = name.EndsWith("/");
                            if (isDirectory)
                            {
                                name = name.Substring(0, name.Length - 1);
                            }
                            // Only an entry named '.', with or without the trailing slash,
                            // supplies the root's mode; if the listing has none, the fallback
                            // below returns mode 0.
                            if (name == ".")
                            {
                                return new SyncItem("", "", mode);
                            }
                        }
                    }
                }
            }

            return new SyncItem("", "", 0);
        }

        public SyncItem GetItem(string fullPath)
        {
            if (fullPath.Length == 0)
            {
                return GetRootItem();
            }
            else
            {
                // The last '/'-separated segment is what a listing line must name; 'a/b/c' gives
                // 'c'.
                var shortName = fullPath.Split(new[] { '/' }).Last();
                if (DirURL != null)
                {
                    // The listing is requested for the item's own path, escaped as one data string
                    // so its slashes become %2F, and is then searched for the item.
                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(DirURL.Replace("$path", Uri.EscapeDataString(fullPath)));
                    request.UserAgent = "MIVOTRO/DirectorySync";
                    using (WebResponse response = request.GetResponse())
                    {
                        using (var reader = new StreamReader(response.GetResponseStream()))
                        {
                            while (!reader.EndOfStream)
                            {
                                var fields = reader.ReadLine().Split(new[] { ' ' }, 3);
                                var mode = uint.Parse(fields[0]);
                                // The listing's second field is seconds since 1970; adding
                                // 62135596800 (the seconds from 0001-01-01 to 1970-01-01) and
                                // multiplying by 10,000,000 gives .NET ticks. For example, 0
                                // becomes 621355968000000000 ticks, which is midnight UTC on 1
                                // January 1970. The sum is done in long arithmetic.
                                var modified = new DateTimeOffset((uint.Parse(fields[1]) + 62135596800) * TimeSpan.TicksPerSecond, TimeSpan.Zero);
                                var name = fields[2];

                                var isDirectory = name.EndsWith("/");
                                if (isDirectory)
                                {
                                    name = name.Substring(0, name.Length - 1);
                                }
                                // The first line naming the item or '.' decides the result: a
                                // trailing slash makes it a directory with no modification time,
                                // otherwise the listed time is kept. With no matching line, or no
                                // dirurl, null is returned.
                                if (name != shortName && name != ".")
                                {
                                    continue;
                                }

                                if (isDirectory)
                                {
                                    return new SyncItem(shortName, fullPath, mode);
                                }

                                return new SyncItem(shortName, fullPath, mode, modified);
                            }
                        }
                    }
                }

                return null;
            }
        }

        public SyncItem[] GetChildItems(SyncItem container)
        {
            var fullPath = container.FullPath;
            // Child paths are the container's path plus '/', except at the root, so a root child
            // 'c' gets 'c' and a child of 'a/b' gets 'a/b/c'.
            if (fullPath.Length > 0)
            {
                fullPath += "/";
            }

            var items = new List<SyncItem>();

            if (DirURL != null)
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(DirURL.Replace("$path", Uri.EscapeDataString(container.FullPath)));
                request.UserAgent = "MIVOTRO/DirectorySync";
                using (WebResponse response = request.GetResponse())
                {
                    using (var reader = new StreamReader(response.GetResponseStream()))
                    {
                        while (!reader.EndOfStream)
                        {
                            var fields = reader.ReadLine().Split(new[] { ' ' }, 3);
                            var mode = uint.Parse(fields[0]);
                            // Same seconds-since-1970 to ticks conversion as in GetItem.
                            var modified = new DateTimeOffset((uint.Parse(fields[1]) + 62135596800) * TimeSpan.TicksPerSecond, TimeSpan.Zero);
                            var name = fields[2];

                            var isDirectory = name.EndsWith("/");
                            if (isDirectory)
                            {
                                name = name.Substring(0, name.Length - 1);
                            }
                            // The self and parent entries are dropped so they never appear as
                            // children.
                            if (name == "." || name == "..")
                            {
                                continue;
                            }

                            if (isDirectory)
                            {
                                items.Add(new SyncItem(name, fullPath + name, mode));
                            }
                            else
                            {
                                items.Add(new SyncItem(name, fullPath + name, mode, modified));
                            }
                        }
                    }
                }
            }
            // Without dirurl the list stays empty, so every container looks empty.
            return items.ToArray();
        }

        public void AddChildItem(SyncItem item, Stream contents)
        {
            // Directories carry no body: a plain request to seturl with $type 'd' and an empty
            // $mtime creates them, while files go through SetItemContents, which uploads the
            // stream.
            if (item.Directory)
            {
                // $mode is written in octal, so mode 493 becomes '755'.
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(SetURL.Replace("$path", Uri.EscapeDataString(item.FullPath)).Replace("$mtime", "").Replace("$mode", Convert.ToString(item.Mode, 8)).Replace("$type", "d"));
                request.UserAgent = "MIVOTRO/DirectorySync";
                // Disposing the response is all that is needed; an error status makes GetResponse
                // throw a WebException, which reaches the caller.
                using (request.GetResponse())
                {
                    // Nothing more required
                }
            }
            else
            {
                SetItemContents(item, contents);
            }
        }

        public void RemoveChildItem(SyncItem item)
        {
            // The default request method is used, so deletion rests wholly on what the deleteurl
            // endpoint does when fetched.
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(DeleteURL.Replace("$path", Uri.EscapeDataString(item.FullPath)));
            request.UserAgent = "MIVOTRO/DirectorySync";
            using (request.GetResponse())
            {
                // Nothing more required
            }
        }

        public void RenameChildItem(SyncItem oldItem, SyncItem newItem)
        {
            throw new NotSupportedException("Renaming is not supported by this Sync Target.");
        }

        public Stream GetItemContents(SyncItem item)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(GetURL.Replace("$path", Uri.EscapeDataString(item.FullPath)));
            request.UserAgent = "MIVOTRO/DirectorySync";
            // The response is not disposed here: the returned stream belongs to the caller, and
            // disposing it releases the connection.
            var response = request.GetResponse();
            return response.GetResponseStream();
        }

        public void SetItemContents(SyncItem item, Stream contents)
        {
            // $mtime is filled with seconds since 1970 as a double in the invariant culture's
            // format, so it may carry a fraction after a "." decimal separator. $mode is
            // filled with the mode in octal, so 420 becomes "644", and $type is "f" for files.
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(SetURL.Replace("$path", Uri.EscapeDataString(item.FullPath)).Replace("$mtime", (item.Modified - UnixEpoch).TotalSeconds.ToString(System.Globalization.CultureInfo.InvariantCulture)).Replace("$mode", Convert.ToString(item.Mode, 8)).Replace("$type", "f"));
            request.UserAgent = "MIVOTRO/DirectorySync";
            // The file body is sent by POST as raw bytes.
            request.Method = "POST";
            request.ContentType = "application/octet-stream";
            // 15 * 60 * 1000 * 60 is 54,000,000 milliseconds, which is fifteen hours.
            request.ReadWriteTimeout = 15 * 60 * 1000 * 60;
            // The body must be fully written and its stream closed before GetResponse sends the
            // request and waits for the reply; contents is copied from its current position and
            // left open for the caller.
            using (var stream = request.GetRequestStream())
            {
                contents.CopyTo(stream);
            }
            using (request.GetResponse())
            {
                // Nothing more required
            }
        }
        #endregion
    }
}
