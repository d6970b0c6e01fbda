using System;

namespace Syrero.Setup.Engine
{
    /// <summary>
    /// The progress of a running installer, read from how much its folder holds against the
    /// installed size that the record gives.
    /// </summary>
    public sealed class ProgressTracker
    {
        public readonly long Total;
        private long first = -1;

        public ProgressTracker(long installedBytes)
        {
            Total = installedBytes;
        }

        public bool Known
        {
            get { return Total > 0; }
        }

        /// <summary>
        /// -1 when the size is not known. Held at 0.985, where Phase.Finishing begins, until a
        /// clean exit gives 1. It may move backward, as when an update first removes old files.
        /// </summary>
        public double Update(long folderBytes, bool unfinished)
        {
            if (first < 0)
            {
                first = folderBytes;
            }
            if (!Known)
            {
                return -1;
            }
            return unfinished ? Math.Min(0.985, (double)folderBytes / Total) : 1;
        }

        /// <summary>Whether the folder has changed since the first reading.</summary>
        public bool Started(long folderBytes)
        {
            return first >= 0 && folderBytes != first;
        }

        public long Done(long folderBytes)
        {
            return Known ? Math.Min(folderBytes, Total) : folderBytes;
        }
    }
}
