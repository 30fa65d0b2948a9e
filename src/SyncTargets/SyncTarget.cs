/*
 * Picks the sync target implementation from the URI scheme. File, ftp and http/https are
 * supported, and the configuration and source flag are passed on. Any other scheme throws
 * ArgumentException.
 */
using System;

namespace DordaTra.SyncTargets {
    public static class SyncTarget {
        public static ISyncTarget Get(IniFile configuration, bool isSource, Uri target) {
            var clean = new UriBuilder(target);
            if (!clean.Path.EndsWith("/"))
                clean.Path += "/";

            if (target.Scheme == Uri.UriSchemeFile)
                return new SyncTargetFile(configuration, isSource, clean.Uri);
            if (target.Scheme == Uri.UriSchemeFtp)
                return new SyncTargetFtp(configuration, isSource, clean.Uri);
            if (target.Scheme == Uri.UriSchemeHttp || target.Scheme == Uri.UriSchemeHttps)
                return new SyncTargetHttp(configuration, isSource, clean.Uri);
            throw new ArgumentException("Target '" + target + "' is not a supported URI scheme.",
                                        "target");
        }
    }
}
