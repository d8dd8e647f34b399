/*
 * Tallies a node's network results by error code, each code holding a running count and its latest
 * timestamp, and remembers the last result added. Single results and merged tallies both go
 * through AddItem, so repeated codes add to one item. Save reduces the tally to Ack, Nack and
 * Timeout counts plus one lost-message sum.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace ObvoFen.Common
{
    /// <summary>
    /// Results of one node summed per error code (one MeterActivityItem per code), saved as XML.
    /// </summary>
    public class MeterActivityResults
    {
        private List<MeterActivityItem> items_ = new List<MeterActivityItem>();
        /// <summary>
        /// Stays Unknown until a result is added or a non-empty tally is merged.
        /// </summary>
        private NetworkActivityResult.enNetworkErrCode lastResult_ = NetworkActivityResult.enNetworkErrCode.Unknown;

        public MeterActivityResults() { }

        public MeterActivityResults(NetworkActivityResult.enNetworkErrCode result)
        {
            AddResult(result);
        }

        public List<MeterActivityItem> Items
        {
            get { return items_; }
        }

        public void AddResult(NetworkActivityResult.enNetworkErrCode result)
        {
            AddItem(result, 1, DateTime.Now);
            lastResult_ = result;
        }

        public void AddResult(MeterActivityResults results)
        {
            foreach (MeterActivityItem item in results.items_)
            {
                AddItem(item.NetworkErrorCode, item.Count, item.TimeStamp);
            }
            // Merging an empty tally leaves the last result as it was.
            if (results.items_.Count > 0)
                lastResult_ = results.lastResult_;
        }

        /// <summary>
        /// The result added last (of merged results, the last of the merged set); Unknown when none
        /// was added.
        /// </summary>
        public NetworkActivityResult.enNetworkErrCode GetNodeResult()
        {
            return lastResult_;
        }

        /// <summary>
        /// Writes the counters to the file named after the folder plus fileSuffix.
        /// </summary>
        public void Save(string folder, string fileSuffix)
        {
            // Every code other than Ack, Nack and Timeout counts as lost. With Ack 5 and two other
            // codes at 2 and 1, LostMessages is 3.
            XElement xe = new XElement("MeterActivityResults",
                new XElement("AckCount", Count(NetworkActivityResult.enNetworkErrCode.Ack)),
                new XElement("NackCount", Count(NetworkActivityResult.enNetworkErrCode.Nack)),
                new XElement("TimeoutCount", Count(NetworkActivityResult.enNetworkErrCode.Timeout)),
                new XElement("LostMessages", items_.Where(x => x.NetworkErrorCode != NetworkActivityResult.enNetworkErrCode.Ack
                    && x.NetworkErrorCode != NetworkActivityResult.enNetworkErrCode.Nack
                    && x.NetworkErrorCode != NetworkActivityResult.enNetworkErrCode.Timeout).Sum(x => x.Count)));
            // The file name is the folder's last segment plus the suffix. For example, folder
            // "runs\node7" and suffix "_act.xml" give "runs\node7\node7_act.xml".
            xe.Save(Path.Combine(folder, Path.GetFileName(folder) + fileSuffix));
        }

        private int Count(NetworkActivityResult.enNetworkErrCode code)
        {
            MeterActivityItem item = items_.Find(x => x.NetworkErrorCode == code);
            // A code never added counts 0, so its XML element is still written.
            return item == null ? 0 : item.Count;
        }

        private void AddItem(NetworkActivityResult.enNetworkErrCode code, int count, DateTime timeStamp)
        {
            MeterActivityItem item = items_.Find(x => x.NetworkErrorCode == code);
            if (item == null)
            {
                items_.Add(new MeterActivityItem { NetworkErrorCode = code, Count = count, TimeStamp = timeStamp });
            }
            else
            {
                item.Count += count;
                // The item keeps the newest timestamp, so merging an older tally does not move it
                // back.
                if (timeStamp >= item.TimeStamp) item.TimeStamp = timeStamp;
            }
        }
    }
}
