/*
 * Declares plain data types for a download job: a Job carries an array of Entry items and an
 * attempt count, and internal State objects pair one Entry with progress counters and a stage
 * label.
 */
using System;

namespace Dravira.Downloads
{
    public sealed class Job {
        public int schemaVersion;
        public int parentId;
        public string cancel;
        public string pause;
        public Entry[] entries;
        /// <summary>
        /// Starts at 6 unless the creator assigns another value.
        /// </summary>
        public int attempts = 6;
    }
    public sealed class Entry {
        public string root;
        public string relative;
        public string url;
        public string sha256;
        public string publisher;
        public string local;
        public long bytes;
    }
    /// <summary>
    /// Declares no members of its own, so only its type sets it apart from other exceptions.
    /// </summary>
    internal sealed class Paused : Exception {}
    internal sealed class State {
        public Entry entry = null;
        public long done = 0;
        public long received = 0;
        /// <summary>
        /// Each new State starts with the stage "Queued" and slot -1.
        /// </summary>
        public string stage = "Queued";
        public int slot = -1;
    }
}
