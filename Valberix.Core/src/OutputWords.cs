/*
 * Holds the fixed English labels and messages for browsing and verifying checked outputs, plus
 * three helpers that build labels from a path or a byte count.
 */
using System;
using System.Security.Cryptography;

namespace Valberix.Core
{
    public static class OutputWords
    {
        public const string Heading = "Checked outputs";
        public const string View = "View outputs";
        public const string Reload = "Reload outputs";
        public const string Connection = "Connection required. Reload outputs after the hub reconnects.";
        public const string LoadingList = "Loading checked outputs…";
        public const string LoadingFile = "Loading and verifying output…";
        public const string Cancel = "Cancel";
        public const string NoFiles = "No supported output files are listed for this checked task.";
        public const string ViewFile = "View";
        public const string Close = "Close";
        public const string EmptyText = "Empty text file";
        public const string Commit = "Snapshot commit";
        public const string Sha256 = "SHA-256";
        public const string Type = "Type";
        public const string Discarded = "Output discarded because the hub state is stale.";
        /// <summary>
        /// The path is inserted unchanged, so "a.txt" gives "View a.txt".
        /// </summary>
        public static string ViewNamed(string path) => $"View {path}";
        public static string VerifiedImage(string path) => $"Verified image: {path}";
        /// <summary>
        /// The byte count is formatted by FileSize.Words, called with null as its second argument,
        /// and follows a middle-dot separator.
        /// </summary>
        public static string VerifiedDownload(long bytes) => $"Verified download · {FileSize.Words(bytes, null)}";
    }
}
