using System;
using System.Collections.Generic;

namespace Syrero.Setup.Logic
{
    public sealed class SpaceShortfall
    {
        public string Drive;
        public long Needed;
        public long Free;
    }

    /// <summary>How much room this setup needs, and where. Free space is decided per volume,
    /// not per folder: the unpacking lives wherever TEMP points, the program wherever the user
    /// chose, and the application data under the roaming profile. Each drive's need is summed
    /// separately and given some slack. A drive that is not known contributes no requirement,
    /// and a drive whose free space cannot be read never blocks.</summary>
    public static class SpaceRules
    {
        /// <summary>
        /// Extra 64 MiB added to each drive's total.
        /// </summary>
        public const long Slack = 64L * 1024 * 1024;

        public static Dictionary<string, long> Needs(string tempDrive, string targetDrive, string appDataDrive, long payloadBytes, long installedBytes)
        {
            // Without a recorded installed size the final program is estimated at four times the
            // payload: a 100 MB payload needs 400 MB in the folder.
            long final = installedBytes > 0 ? installedBytes : payloadBytes * 4;
            Dictionary<string, long> need = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            Action<string, long> add = delegate(string drive, long bytes)
            {
                if (string.IsNullOrEmpty(drive))
                {
                    return;
                }
                long cur;
                // When two roles share a drive their needs add up: TEMP and target both on C: with
                // a 100 MB payload and no recorded size gives 500 MB plus slack.
                need[drive] = (need.TryGetValue(drive, out cur) ? cur : 0) + bytes;
            };
            add(tempDrive, payloadBytes);
            add(targetDrive, final);
            add(appDataDrive, payloadBytes);
            Dictionary<string, long> result = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<string, long> kv in need)
            {
                result[kv.Key] = kv.Value + Slack;
            }
            return result;
        }

        /// <summary>The first drive whose free space is below what it needs; the target drive
        /// is checked first. null when every volume that could be read is large enough.</summary>
        public static SpaceShortfall Check(Dictionary<string, long> need, string targetDrive, Func<string, long?> freeOn)
        {
            List<string> order = new List<string>();
            if (!string.IsNullOrEmpty(targetDrive) && need.ContainsKey(targetDrive))
            {
                order.Add(targetDrive);
            }
            foreach (string d in need.Keys)
            {
                // Case-insensitive so "c:" and "C:" are not checked twice.
                if (!order.Exists(delegate(string x) { return string.Equals(x, d, StringComparison.OrdinalIgnoreCase); }))
                {
                    order.Add(d);
                }
            }
            foreach (string d in order)
            {
                long? free = freeOn(d);
                // A drive whose free space is unknown is skipped rather than failed.
                if (free.HasValue && free.Value < need[d])
                {
                    return new SpaceShortfall { Drive = d, Needed = need[d], Free = free.Value };
                }
            }
            return null;
        }
    }
}
