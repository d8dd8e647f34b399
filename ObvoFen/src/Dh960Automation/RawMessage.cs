/*
 * Wraps one raw hex command string as a bindable row. The constructor splits the string into a
 * one-byte ID, a looked-up type and trimmed data, and later SetResult or ClearResult fill or empty
 * the reply and result fields. Reply and result changes raise PropertyChanged so a bound view
 * refreshes, while the parsed fields do not notify. The message ID also decides whether the
 * message counts as authenticated, which IsSecurityCompatible compares against a proxy security
 * level.
 */
using ObvoFen.Common;
using ObvoFen.Dh960Protocol;
using ObvoFen.MeterProxyLib;
using System;
using System.ComponentModel;

namespace ObvoFen.Dh960Automation
{
    public class RawMessage : INotifyPropertyChanged
    {
        /// <summary>
        /// Starts true and ParseMessage sets it true again, so only an explicit IsValid assignment
        /// clears it.
        /// </summary>
        protected bool isValid_ = true;

        protected string result_;
        protected string message_;
        protected byte? replyId_;
        protected string replyData_;

        public RawMessage(string msg)
        {
            this.ParseMessage(msg);
        }

        /// <summary>
        /// The first two characters are parsed as a hex ID, e.g. "0A 1234" gives MessageId 10 and
        /// MessageData "1234". A string shorter than two characters, non-hex digits or a failing
        /// lookup all fall into the catch, which resets the parsed fields to 0, UnKnown or empty.
        /// Message keeps the raw input in either case.
        /// </summary>
        private void ParseMessage(string msg)
        {
            Message = msg;
            try
            {
                MessageId = byte.Parse(msg.Substring(0, 2), System.Globalization.NumberStyles.HexNumber);
                TypeStr = Dh960CommandDictionary.GetTypeStr(MessageId);
                Type = Dh960CommandDictionary.GetCommandType(MessageId);
                MessageData = msg.Substring(2).Trim();
            }
            catch
            {
                MessageId = 0;
                Type = Dh960CommandDictionary.enCmdType.UnKnown;
                TypeStr = "";
                MessageData = "";
            }
            IsValid = true;
            Result = "";
        }

        public int Index { get; set; }
        public string Message { get; set; }
        public Byte MessageId { get; set; }
        /// <summary>
        /// The getter renders two uppercase hex digits, e.g. 10 as "0A". The setter keeps only the
        /// first byte of the RawData built from the text.
        /// </summary>
        public string MessageIdHex
        {
            get
            {
                return $"{MessageId:X02}";
            }
            set
            {
                RawData d = new RawData(value);
                MessageId = d[0];
            }
        }
        public string MessageData { get; set; }
        public byte? ReplyId
        {
            get { return replyId_; }
            set
            {
                replyId_ = value;
                NotifyPropertyChanged("ReplyId");
            }
        }
        /// <summary>
        /// Empty string when no reply is recorded, otherwise the reply ID as two hex digits.
        /// </summary>
        public string ReplyIdHex
        {
            get
            {
                if (replyId_ != null)
                {
                    return $"{replyId_:X02}";
                }
                else
                {
                    return "";        
                }
            }
        }
        public string ReplyData
        {
            get { return replyData_; }
            set
            {
                replyData_ = value;
                NotifyPropertyChanged("ReplyData");
            }
        }
        public Dh960CommandDictionary.enCmdType Type { get; set; }
        public string TypeStr { get; set; }
        public string Result
        {
            get { return result_; }
            set
            {
                result_ = value;
                NotifyPropertyChanged("Result");
            }
        }

        /// <summary>
        /// Reply fields are written to their backing fields without notifying, and PropertyChanged
        /// for them is raised at the end after Result is chosen. An item with null or empty RawData
        /// clears both reply fields. Otherwise its first byte becomes ReplyId, and the HexString of
        /// a RawData built from the array and 1 becomes ReplyData.
        /// </summary>
        public void SetResult(Dh960ReportItem reportItem)
        {
            if (reportItem.RawData != null && reportItem.RawData.ByteLen > 0)
            {
                replyId_ = reportItem.RawData[0];
                replyData_ = new RawData(reportItem.RawData.ByteArray, 1).HexString;
            }
            else
            {
                replyId_ = null;
                replyData_ = null;
            }
            switch (reportItem.Result)
            {
                case Dh960Report.enReportResult.None:
                    Result = "";
                    break;
                case Dh960Report.enReportResult.Ack:
                    Result = "Ack";
                    break;
                // Ok is the only case whose text comes from the reply bytes rather than a fixed
                // label.
                case Dh960Report.enReportResult.Ok:
                    Result = reportItem.RawData.HexString;
                    break;
                case Dh960Report.enReportResult.Nack:
                    Result = "Nack";
                    break;
                case Dh960Report.enReportResult.Timeout:
                    Result = "Timeout";
                    break;
                case Dh960Report.enReportResult.InvalidItem:
                    Result = "Invalid Item";
                    break;
                case Dh960Report.enReportResult.InvalidData:
                    Result = "InvalidData";
                    break;
                case Dh960Report.enReportResult.NotConnected:
                    Result = "Not Connected";
                    break;
                case Dh960Report.enReportResult.Error:
                    Result = "Error";
                    break;
                // Any result value not listed above shows as "Unknown".
                default:
                    Result = "Unknown";
                    break;
            }
            NotifyPropertyChanged("ReplyId");
            NotifyPropertyChanged("ReplyData");
            NotifyPropertyChanged("Result");
        }
        public bool IsValid
        {
            get { return isValid_; }
            set
            {
                isValid_ = value;
                NotifyPropertyChanged("IsValid");
            }
        }

        public bool HasAuthVersion
        {
            get
            {
                return AuthVersion != null;
            }
        }

        public bool HasNotAuthVersion
        {
            get
            {
                return NotAuthVersion != null;
            }
        }

        /// <summary>
        /// Any ID above 100 counts as authenticated, e.g. 0x70 (112) does and 0x64 (100) does not.
        /// </summary>
        public bool IsAuthenticated { get { return this.MessageId > 100; } }
        public byte? AuthVersion { get; set; }
        public byte? NotAuthVersion { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void NotifyPropertyChanged(String propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
        /// <summary>
        /// Clears the result and the reply fields, each raising PropertyChanged.
        /// </summary>
        public void ClearResult()
        {
            Result = "";
            ReplyId = null;
            ReplyData = null;
        }
        /// <summary>
        /// Level None accepts only unauthenticated messages, and both authentication levels accept
        /// only authenticated ones. Any other level value rejects every message.
        /// </summary>
        public bool IsSecurityCompatible(GenericMeterProxy.enSecurityLevel securityLevel)
        {
            switch (securityLevel)
            {
                case GenericMeterProxy.enSecurityLevel.None:
                    return !(IsAuthenticated);
                case GenericMeterProxy.enSecurityLevel.Authentication:
                case GenericMeterProxy.enSecurityLevel.AuthenticationAndEncryption:
                    return IsAuthenticated;
            }
            return false;
        }
    }
}
