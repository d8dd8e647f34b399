/*
 * Records the outcome of one network operation: a media-level result, the target node's result and
 * per-address node results, summarised in Type. The MediaResult and TargetNodeResult setters and
 * each AddNodeResult given a failure code all write Type, so the last such write decides the
 * category. Results from several operations can be merged with the + operator.
 */
using System;

namespace ObvoFen.Common {
    public class NetworkActivityResult {

        public enum enNetworkErrCode {

            Unknown = 0, // Unknown

            Ack = 1,                               // Positive Acknowledge result

            /* Communications errors */
            Nack = 2,                               // Meter responds with reception error
            Timeout = 3,                            // No response after T1
            AuthenticationFailed = 4,               // AUTH failed

            MediaError = 5,                         // Error involving media

            BadParamError = 6,                      // Command with bad parameters
            RepeaterError = 7                       // Error on repeater list
        }


        public enum enType {
            BadParamError = 0,
            MediaError,
            TargetError,
            RepeaterError,
            Ok,

            Unknown
        }


        public enum enTypeDetail {
            BadParamError_Authentication = 0,
            TargetError_AuthenticationFail,
            TargetError_LmonSynchFail
        }

        private enNetworkErrCode mediaResult_;
        public enNetworkErrCode MediaResult {
            get { return mediaResult_; }
            // Only a failure code changes Type, to MediaError; Ack or Unknown leaves whatever Type
            // held before.
            set {
                mediaResult_ = value;
                if (mediaResult_ != enNetworkErrCode.Unknown && mediaResult_ != enNetworkErrCode.Ack) {
                    Type = enType.MediaError;
                }
            }
        }

        private enNetworkErrCode targetNodeResult_;
        public enNetworkErrCode TargetNodeResult {
            
            get {
                return targetNodeResult_;
            }

            // Unlike MediaResult, this setter always writes Type. A code other than Unknown or Ack
            // gives TargetError, and Unknown or Ack gives Ok, replacing an earlier MediaError or
            // RepeaterError.
            private set {
                targetNodeResult_ = value;
                if (targetNodeResult_ != enNetworkErrCode.Unknown && targetNodeResult_ != enNetworkErrCode.Ack) {
                    Type = enType.TargetError;
                }
                else {
                    Type = enType.Ok;
                }
            }
        }

        public enType Type { get; set; }
        public enTypeDetail TypeDetail { get; set; }

        /// <summary>
        /// A SortedList using the default comparer, so RawData keys must be comparable. A node seen
        /// more than once has its results accumulated in one entry.
        /// </summary>
        protected System.Collections.Generic.SortedList<RawData, MeterActivityResults> nodeResults_ = new System.Collections.Generic.SortedList<RawData, MeterActivityResults>();


        public RawData TargetNodeAddress { get; private set; }


        /// <summary>
        /// The TargetNodeResult setter sets Type to Ok, so Type is set to Unknown last.
        /// </summary>
        public NetworkActivityResult() {
            TargetNodeResult = enNetworkErrCode.Unknown;
            MediaResult = enNetworkErrCode.Unknown;
            Type = enType.Unknown;
        }


        /// <summary>
        /// Order matters: AddNodeResult may set RepeaterError, and the setter then overwrites it. A
        /// target Timeout gives RepeaterError, then TargetError; Ack gives Ok.
        /// </summary>
        public void SetTargetNodeResult(RawData aca, enNetworkErrCode result) {
            AddNodeResult(aca, result);
            TargetNodeResult = result;
            TargetNodeAddress = new RawData(aca);
        }

        public void AddNodeResult(RawData aca, enNetworkErrCode result) {
            if (nodeResults_.ContainsKey(aca)) {
                nodeResults_[aca].AddResult(result);
            }
            else {
                nodeResults_.Add(aca, new MeterActivityResults(result));
            }
            if (result != enNetworkErrCode.Ack && result != enNetworkErrCode.Unknown) {
                Type = enType.RepeaterError;
            }
        }

        /// <summary>
        /// A node with no entry gets a new empty MeterActivityResults that is not stored, so
        /// changes made to it are lost.
        /// </summary>
        public MeterActivityResults GetNodeResults(RawData aca) {
            if (nodeResults_.ContainsKey(aca)) {
                return nodeResults_[aca];
            }
            else {
                return new MeterActivityResults();
            }
        }

        public System.Collections.Generic.SortedList<RawData, MeterActivityResults> NodeResults {
            get {
                return nodeResults_;
            }
        }

        /// <summary>
        /// Merges a2's entries into a1 and returns a1 itself, without updating a1's Type.
        /// </summary>
        public static NetworkActivityResult operator +(NetworkActivityResult a1, NetworkActivityResult a2) {
            foreach(System.Collections.Generic.KeyValuePair<RawData, MeterActivityResults> k in a2.NodeResults) {
                a1.AddNodeResult(k.Key, k.Value);
            }
            return a1;
        }

        private void AddNodeResult(RawData aca, MeterActivityResults res) {
            if (nodeResults_.ContainsKey(aca)) {
                nodeResults_[aca].AddResult(res);
            }
            else {
                // A copy, so that outcomes added here later leave the other result's entry alone.
                nodeResults_.Add(aca, new MeterActivityResults());
                nodeResults_[aca].AddResult(res);
            }
        }

        /// <summary>
        /// An empty chain changes nothing; any failure code sets RepeaterError.
        /// </summary>
        internal void AddNodeResult(System.Collections.Generic.List<RawData> repeaterChain, enNetworkErrCode errCode) {
            foreach(RawData repeater in repeaterChain) {
                AddNodeResult(repeater, errCode);
            }
        }

    }
}
