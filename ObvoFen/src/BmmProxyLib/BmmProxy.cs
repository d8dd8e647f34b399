/*
 * Acts as a client of a BMM service, sending GenericMessage requests made of a name and string
 * parameters. Requests go out through SocketClient. SendMessage hands a request to the service and
 * returns Pending. GetReply later fetches the outcome and updates Status, LastTbResult and
 * LastTbResultInfo. Messages from the service arrive on SocketServer. A NotifyNeuronIdListChanged
 * message is acknowledged and then triggers UpdateMeterList, which rebuilds MeterList by asking
 * for the meter count and then for each meter in turn. Every request method sends through the
 * client, so SocketClient must be assigned before any of them is called.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using ObvoFen.Dh971Protocol;
using ObvoFen.SocketLib;
using ObvoFen.Common;
using ZVEIOBJECTSLIBLib;
using enErrCode = ZVEIOBJECTSLIBLib.enErrCode;

namespace ObvoFen.BmmProxyLib
{
    /// <summary>
    /// Pairs a neuron id with a row id; the neuron id starts as a RawData built with length 6.
    /// </summary>
    public class MeterNetworkAddress
    {
        public MeterNetworkAddress()
        {
            NeuronId = new RawData(6);
        }

        public RawData NeuronId { get; set; }
        public int RowId { get; set; }
    }

    public class BmmProxy : INotifyPropertyChanged
    {
        /// <summary>
        /// GetReply sets Status by passing the service's "result" parameter to Enum.Parse, so these
        /// names must match that text exactly.
        /// </summary>
        public enum enStatus
        {
            WaitingTbReply,
            NotConnected,
            Connected,
        }

        /// <summary>
        /// GetReply parses the "tbResult" parameter into this enum. It maps Ack to Ok, Nack to
        /// Nack, and Timeout or Pending to Busy.
        /// </summary>
        public enum enTbResult
        {
            Ack, Nack, Timeout, Pending
        }

        protected const string MSG_IS_SESSION_OPEN = "IsSessionOpen";
        protected const string MSG_OPEN_SESSION = "OpenSession";
        protected const string MSG_SEND_MESSAGE = "SendMessage";
        protected const string MSG_GET_REPLY = "GetReply";
        protected const string MSG_REPLY = "Reply";
        protected const string MSG_GET_METER_COUNT = "GetMeterCount";
        protected const string MSG_GET_METER_INFO = "GetMeterInfo";
        protected const string MSG_NOTIFY_NEURON_ID_LIST_CHANGED = "NotifyNeuronIdListChanged";

        protected const string PARAM_RESULT = "result";
        protected const string PARAM_BMM_STATUS = "bmmStatus";
        protected const string PARAM_TB_RESULT = "tbResult";
        protected const string PARAM_DESCRIPTION = "description";
        protected const string PARAM_METER_COUNT = "meterCount";
        protected const string PARAM_METER_INDEX = "meterIndex";
        protected const string PARAM_NEURON_ID = "neuronId";
        protected const string PARAM_METERTABLE_INDEX = "meterTableIndex";
        protected const string PARAM_REQUEST_ID = "requestId";
        protected const string PARAM_REQUEST_DATA = "requestData";
        protected const string PARAM_REPLY_ID = "replyId";
        protected const string PARAM_REPLY_DATA = "replyData";
        protected const string PARAM_ERROR_DESCRIPTION = "errorDescription";


        /// <summary>
        /// When the bmmStatus reply parameter holds this value, SendMessage returns
        /// enErrCode.BmmNotConnected.
        /// </summary>
        protected const string PARAM_VALUE_BMM_NOT_CONNECTED = "NotConnected";

        protected SocketClient socketClient_;
        protected SocketServer socketServer_;

        /// <summary>
        /// UpdateMeterList replaces this with a new list, so a reference taken earlier through
        /// MeterList keeps the old contents.
        /// </summary>
        protected List<BmmMeterInfo> meterList_ = new List<BmmMeterInfo>();
        /// <summary>
        /// Starts as an empty BmmMeterInfo. UpdateMeterList moves it to the first loaded meter, and
        /// leaves it unchanged when no meter is loaded.
        /// </summary>
        protected BmmMeterInfo selectedMeter_ = new BmmMeterInfo();

        public BmmProxy()
        {
            Status = enStatus.NotConnected;
        }

        /// <summary>
        /// Returns the result of SocketClient.Send; the reply's parameters are not inspected.
        /// </summary>
        public bool OpenSession()
        {
            GenericMessage request = new GenericMessage();
            request.Name = MSG_OPEN_SESSION;

            GenericMessage reply;
            return SocketClient.Send(request, out reply);
        }

        /// <summary>
        /// Sends the target address as its hex string. Pending means the service took the request,
        /// and the outcome comes later from GetReply. A failed send gives Timeout, and Status is
        /// not changed here.
        /// </summary>
        public enErrCode SendMessage(RawData targetAddress, string requestId, string requestData)
        {
            GenericMessage request = new GenericMessage();

            // Guards on the target address passed in (the selected meter's is null until the list
            // is loaded).
            if (targetAddress == null)
                return enErrCode.ArgumentError;

            request.Name = MSG_SEND_MESSAGE;
            request.AddParameter(PARAM_NEURON_ID, "string", targetAddress.HexString);
            request.AddParameter(PARAM_REQUEST_ID, "string", requestId);
            request.AddParameter(PARAM_REQUEST_DATA, "string", requestData);

            GenericMessage reply;
            bool result = SocketClient.Send(request, out reply);
            if (result == false)
                return enErrCode.Timeout;

            if (reply.GetParamValue(PARAM_BMM_STATUS) == PARAM_VALUE_BMM_NOT_CONNECTED)
                return enErrCode.BmmNotConnected;

            // Any bmmStatus other than NotConnected counts as accepted.
            return enErrCode.Pending;
        }

        /// <summary>
        /// Fetches the outcome of the last request. replyId and replyData stay empty on every path
        /// except Ack.
        /// </summary>
        public enErrCode GetReply(out string replyId, out string replyData)
        {
            GenericMessage request = new GenericMessage();
            replyId = "";
            replyData = "";

            request.Name = MSG_GET_REPLY;
            GenericMessage reply;
            bool result = SocketClient.Send(request, out reply);
            if (result == false)
            {
                // A failed send is taken to mean the service is unreachable, so Status drops to
                // NotConnected.
                Status = enStatus.NotConnected;
                return enErrCode.Timeout;
            }

            // Enum.Parse is case-sensitive here, and a value that names no member throws out of
            // this method. If the tbResult parse on the next line throws, Status has already been
            // updated.
            Status = (enStatus)Enum.Parse(typeof(enStatus), reply.GetParamValue(PARAM_RESULT));
            LastTbResult = (enTbResult)Enum.Parse(typeof(enTbResult), reply.GetParamValue(PARAM_TB_RESULT));
            // The error description is kept only for Nack; any other result clears it.
            if (LastTbResult == enTbResult.Nack)
                LastTbResultInfo = reply.GetParamValue(PARAM_ERROR_DESCRIPTION);
            else
                LastTbResultInfo = "";

            if (LastTbResult == enTbResult.Ack)
            {
                replyId = reply.GetParamValue(PARAM_REPLY_ID);
                replyData = reply.GetParamValue(PARAM_REPLY_DATA);
                return enErrCode.Ok;
            }
            if (LastTbResult == enTbResult.Nack)
                return enErrCode.Nack;
            // Reached for Timeout and Pending, when no final answer exists yet.
            return enErrCode.Busy;
        }

        /// <summary>
        /// If the count fails to parse, count stays at 0 but the method still returns true.
        /// </summary>
        public bool GetMeterCount(out int count)
        {
            GenericMessage request = new GenericMessage();
            count = 0;

            request.Name = MSG_GET_METER_COUNT;
            GenericMessage reply;
            bool result = socketClient_.Send(request, out reply);
            if (result == false)
                return false;

            int.TryParse(reply.GetParamValue(PARAM_METER_COUNT), out count);
            return true;
        }

        /// <summary>
        /// UpdateMeterList sends this same request with indexes 0 to count-1.
        /// </summary>
        public bool GetMeterInfo(int index, out string neuronId)
        {
            GenericMessage request = new GenericMessage();
            neuronId = "";

            request.Name = MSG_GET_METER_INFO;
            request.AddParameter(PARAM_METER_INDEX, "int", index.ToString());
            GenericMessage reply;
            bool result = socketClient_.Send(request, out reply);
            if (result == false)
                return false;

            neuronId = reply.GetParamValue(PARAM_NEURON_ID);
            return true;
        }

        public enStatus Status { get; set; }
        public enTbResult LastTbResult { get; set; }
        public String LastTbResultInfo { get; set; }
        public SocketClient SocketClient
        {
            get
            {
                return socketClient_;
            }
            set
            {
                socketClient_ = value;
            }
        }

        public SocketServer SocketServer
        {
            get { return socketServer_; }
            set
            {
                socketServer_ = value;
                // Each non-null assignment subscribes the handler, and nothing unsubscribes a
                // server that is replaced.
                if (socketServer_ != null) socketServer_.MessageReceived += socketServer__MessageReceived;
            }
        }

        /// <summary>
        /// The getter reads only the client's protocol, while the setter pushes the value to
        /// whichever of the client and server are present.
        /// </summary>
        public IProtocol Protocol
        {
            get
            {
                return socketClient_.Protocol;
            }
            set
            {
                if (socketClient_ != null)
                    socketClient_.Protocol = value;
                if (socketServer_ != null)
                    socketServer_.Protocol = value;
            }
        }

        public List<BmmMeterInfo> MeterList
        {
            get { return meterList_; }
        }

        public BmmMeterInfo SelectedMeter
        {
            get { return selectedMeter_; }
            // Setting this raises no PropertyChanged, unlike the selection made by
            // UpdateMeterList.
            set
            {
                selectedMeter_ = value;
            }
        }

        private void socketServer__MessageReceived(object sender, MessageReceivedArgs e)
        {
            try
            {
                // Other message names leave e.Reply untouched.
                if (e.Request.Name == MSG_NOTIFY_NEURON_ID_LIST_CHANGED)
                {
                    // The Ack reply is assigned before the list reload, so it stays in place even
                    // when UpdateMeterList throws and the catch below runs.
                    e.Reply = new GenericMessage();
                    e.Reply.Name = MSG_REPLY;
                    e.Reply.AddParameter(PARAM_RESULT, "string", "Ack");
                    UpdateMeterList();
                }

            }
            catch
            {
                Console.WriteLine(DateTime.Now.ToLogTimeFormat(), "Parse Message error");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void NotifyPropertyChange(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }


        /// <summary>
        /// Sends one count request and then one info request per meter. The results are published
        /// through PropertyChanged for MeterList and, if any meter was loaded, for SelectedMeter.
        /// </summary>
        public void UpdateMeterList()
        {
            GenericMessage request = new GenericMessage();

            request.Name = MSG_GET_METER_COUNT;
            // The list is replaced before the first send. If the count request fails, the list
            // stays empty and no PropertyChanged is raised.
            meterList_ = new List<BmmMeterInfo>();
            GenericMessage reply;
            bool result = socketClient_.Send(request, out reply);
            if (result == true)
            {
                int n;
                // A meter whose reply lacks a parsable table index takes the next number after the
                // last index that did parse, starting at 1. For example, replies of 5, none, 9,
                // none give indexes 5, 6, 9, 10.
                int newTableIndex = 1;
                int.TryParse(reply.GetParamValue(PARAM_METER_COUNT), out n);
                // The same request object is reused for every meter, and its parameters are
                // cleared each time before the index is added.
                request.Name = MSG_GET_METER_INFO;
                for (int i = 0; i < n; i++)
                {
                    try
                    {
                        BmmMeterInfo newInfo = new BmmMeterInfo();
                        request.ClearParameterList();
                        request.AddParameter(PARAM_METER_INDEX, "int", i.ToString());
                        result = socketClient_.Send(request, out reply);
                        // A failed send ends the loop, and the meters fetched so far are still
                        // published.
                        if (result == false)
                            break;
                        // The neuron id string from the reply becomes the meter's Aca.
                        newInfo.Aca = new RawData(reply.GetParamValue(PARAM_NEURON_ID));

                        int meterTableIndex;
                        if (int.TryParse(reply.GetParamValue(PARAM_METERTABLE_INDEX), out meterTableIndex))
                        {
                            newInfo.BmmMeterTableIndex = meterTableIndex;
                            newTableIndex = meterTableIndex + 1;
                        }
                        else
                        {
                            newInfo.BmmMeterTableIndex = newTableIndex;
                        }

                        // A meter whose handling throws is skipped by the empty catch, and
                        // newTableIndex does not advance for it.
                        meterList_.Add(newInfo);
                    }
                    catch { }
                }

                NotifyPropertyChange("MeterList");
                if (meterList_.Count != 0)
                {
                    selectedMeter_ = meterList_[0];
                    NotifyPropertyChange("SelectedMeter");
                }

            }

        }
    }
}
