/*
 * Keeps communication statistics for one meter, split by whether it acted as the target or as a
 * repeater, and writes each update to disk. The constructor calls Reset to create both result
 * holders. Update then picks one holder by role, adds the new results and saves it under a
 * per-day, per-meter folder. StorageFolder and Aca must be set before Update, since both are used
 * to build the paths.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;

namespace ObvoFen.Common
{
    public class MeterCommStatistics
    {
        const string NODENAME = "MeterCommStatistics";
        const string ATTRNAME_ACA = "Aca";

        const string NODENAME_TARGET_STAT = "TargetStatistics";
        const string NODENAME_REPEATER_STAT = "RepeaterStatistics";
        const string NODENAME_TIMEOUT_COUNT = "TimeoutCount";
        const string NODENAME_LOST_MESSAGES = "LostMessages";
        const string NODENAME_ACK_COUNT = "AckCount";
        const string NODENAME_NACK_COUNT = "NackCount";

        public MeterCommStatistics()
        {
            Reset();
        }

        /// <summary>
        /// Replaces both holders rather than clearing them, so earlier references keep their old
        /// data.
        /// </summary>
        public void Reset()
        {
            TargetStatistics = new MeterActivityResults();
            RepeaterStatistics = new MeterActivityResults();
        }

        public RawData Aca { get; set; }
        public List<RawData> RepeaterChain { get; set; }
        public MeterActivityResults TargetStatistics { get; private set; }
        public MeterActivityResults RepeaterStatistics { get; private set; }
        public DateTime LastUpdate { get; private set; }
        public string StorageFolder { get; set; }
        public int Index { get; set; }

        public XElement SerializeToXml()
        {
            return new XElement(NODENAME);
        }

        internal void Update(enRole role, MeterActivityResults results)
        {
            DateTime dt;
            string dayFolder, meterFolder;

            dt = DateTime.Now;
            // The day folder name is year.month.day, zero-padded to four, two and two digits.
            dayFolder = Path.Combine(StorageFolder, string.Format("{0:d04}.{1:d02}.{2:d02}", dt.Year, dt.Month, dt.Day));
            Directory.CreateDirectory(dayFolder);
            // Index is zero-based, so Index 4 gives the prefix "005_" followed by Aca's hex
            // string.
            meterFolder = Path.Combine(dayFolder, string.Format("{0:d03}_", Index + 1) + Aca.HexString);
            Directory.CreateDirectory(meterFolder);

            // For any other role value, both holders stay untouched, but LastUpdate still changes.
            switch (role)
            {
                case enRole.TargetNode:
                    TargetStatistics.AddResult(results);
                    TargetStatistics.Save(meterFolder, ".TARGET.xml");
                    break;
                case enRole.RepeaterNode:
                    RepeaterStatistics.AddResult(results);
                    RepeaterStatistics.Save(meterFolder, ".REPEATER.xml");
                    break;
            }

            LastUpdate = DateTime.Now;
        }

        public enum enRole
        {
            TargetNode,
            RepeaterNode
        }
    }
}
