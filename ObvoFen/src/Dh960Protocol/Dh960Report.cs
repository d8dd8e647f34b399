using ZVEIOBJECTSLIBLib;
using System.Collections.Generic;
using System;

namespace ObvoFen.Dh960Protocol
{
    /// <summary>
    /// Report of a DH960 command execution.
    /// </summary>
    public class Dh960Report : EventArgs
    {
        #region Properties

        /// <summary>
        /// Get the overall command result. Ack or nack, etc...
        /// </summary>
        public enReportResult OverallResult
        {
            get{ return overallResult_;}
            set{ overallResult_ = value;}
        }

        /// <summary>
        /// Get the DH error code
        /// </summary>
        public enErrCode DhErrCode
        {
            get{ return dhErrCode_;}
            set{ dhErrCode_ = value;}
        }

        /// <summary>Get if the command failed</summary>
        public bool IsFailed
        {
            get{ return !IsOk;}
        }

        /// <summary>Get if the command was successfully executed</summary>
        public bool IsOk
        {
            // Only Ok and Ack count as success, and None, the initial value, counts as failure.
            get{ return overallResult_ == enReportResult.Ok | overallResult_ == enReportResult.Ack;}
        }

        /// <summary>
        /// Get the parent workorder related to the present report
        /// </summary>
        public Dh960WorkOrder ParentWorkOrder
        {
            get;
            private set;
        }
        #endregion

        #region Status code description

        /// <summary>
        /// Status Code. Let the user know if the report was was ok or it failed.
        /// </summary>
        public enum enReportResult
        {
            /// <summary>Initial value.</summary>
            None,
            /// <summary>Opertion was successfully performed.</summary>
            Ok,
            /// <summary>DH960 Device replied to the command.</summary>
            Ack,
            /// <summary>DH960 Device replied to the command but the command did not complete successfully </summary>
            Nack,
            /// <summary>DH960 Device did not answer in time</summary>
            Timeout,
            /// <summary>One of the attribute used for the command is not valid.</summary>
            InvalidItem,
            /// <summary>One of the function parameter is not valid.</summary>
            InvalidData,
            /// <summary>The Dh960 instance is not connected to a valid DH960 device</summary>
            NotConnected,
            /// <summary>An error ocurred</summary>
            Error,
            /// <summary>Process was aborted</summary>
            Aborted,
            /// <summary>Password authentication failed</summary>
            AuthenticationFailed,
        }
        #endregion

        #region Data Members

        //Vars
        protected enReportResult overallResult_;
        protected enErrCode dhErrCode_;
        private List<Dh960ReportItem> itemList_ = new List<Dh960ReportItem>();
        #endregion

        #region Constructors
        public Dh960Report(Dh960WorkOrder wo)
        {
            this.ParentWorkOrder = wo;
        }
        #endregion
        #region Manage List items

        /// <summary>
        /// Add a new DH960 data item to the list.
        /// </summary>
        /// <returns>new DH960 data item</returns>
        public Dh960ReportItem AddItem()
        {
            Dh960ReportItem item = new Dh960ReportItem();
            itemList_.Add(item);

            return item;
        }

        /// <summary>
        /// Get the list of reported arguments for the present command.
        /// </summary>
        public List<Dh960ReportItem> ItemList
        {
            get { return itemList_; }
            set { itemList_ = value; }
        }
        #endregion

        /// <summary>
        /// Only the items are cleared. The result, error code and description are kept.
        /// </summary>
        internal void CleanUp()
        {
            this.itemList_.Clear();
        }

        /// <summary>
        /// Get or set additional infroantion in case of failure.
        /// </summary>
        public string ErrorDescription { get; set; }
    }
}
