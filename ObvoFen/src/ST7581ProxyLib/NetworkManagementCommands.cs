/*
 * Sends network-management requests over an St7581Modem: ADCE detection broadcasts, either direct
 * or through a target, and TCT level assignment. Each request is composed by the modem's
 * ValbezaProtocol and posted with PostRawMessage. Replies arrive through modem events. The handler
 * keeps only MacData_Indication messages, stores the latest one in lastModemMessage_ and signals
 * an AutoResetEvent that the request methods wait on. Modem must be assigned before any request.
 * The requests share that single slot and event, so each one resets the event before posting.
 */
using System;
using System.Windows;
using LOGGERATLLib;
using ObvoFen.Common;
using ObvoFen.Logger;
using System.Collections.Generic;
using ObvoFen.MeterProxyLib;
using System.Threading;
using System.Linq;
 
 
namespace ObvoFen.ST7581ProxyLib
{
	public class NetworkManagementCommands
	{
		/// <summary>
		/// Timeouts are in milliseconds: 2 s for TCT assignment and 18 s for ADCE collection.
		/// </summary>
		protected const int DEFAULT_TIMEOUT = 2000;
    protected const int DEFAULT_ADCE_REQ_TIMEOUT = 18000;		
		
    protected St7581Modem modem_ = null;
    protected ModemMessage lastModemMessage_ = null;
		protected LogServiceClient logClient_ = null;
		
		/// <summary>
		/// Each Set releases one WaitOne and then resets itself, so one indication wakes one wait.
		/// </summary>
		protected AutoResetEvent messageReceivedEvent_ = new AutoResetEvent(false);
		
		
		public NetworkManagementCommands()
		{
			logClient_ = LogServiceManager.Instance.GetLogServiceClient("NetworkManagementCommands", "");
		}

    public St7581Modem Modem
    {
    	get { return modem_; }
    	set 
    	{
    		modem_ = value; 
    		// Subscribes one handler to both good and bad messages, so a null modem throws here.
    		modem_.OnGoodMessageReceived += modem__OnMessageReceived; modem_.OnBadMessageReceived += modem__OnMessageReceived;
    	}
    }

    public St7581Modem.enModemErrCode AdceRequest(byte tctLevel, out List<RawData> detectedAcaList)
    {
    	return AdceRequest(tctLevel, out detectedAcaList, DEFAULT_ADCE_REQ_TIMEOUT);
    }
    
    public St7581Modem.enModemErrCode AdceRequest(byte tctLevel, out List<RawData> detectedAcaList, int timeout)
    {
    	// Created first, so the out list is valid and empty even when posting fails.
    	detectedAcaList = new List<RawData>();
    	
    	// The parameter string is the TCT level in two hex digits followed by 0000; for example,
    	// tctLevel 5 gives "050000".
    	RawData rd = modem_.ValbezaProtocol.ComposeRequest(new RawData("FFFFFFFFFFFF"), new List<RawData>(), GenericMeterProxy.enSecurityLevel.None, 0, "", "", string.Format("{0:X02}", (byte)MeterMessage.enCommandCode.CmdADCEreq), 
                                                        string.Format("{0:X02}0000", tctLevel), 
                                                        timeout);
    	
    	// A reply to an earlier request (the adapter's, on the same modem) must not answer this one.
    	messageReceivedEvent_.Reset();
    	St7581Modem.enModemErrCode err = modem_.PostRawMessage(new RawData(rd));
    	// A post error other than Ack is returned at once, with an empty list.
    	if (err != St7581Modem.enModemErrCode.Ack) return err;
    	
    	DateTime beginning = DateTime.Now;
    	// Does not stop at the first detection; it collects replies for the whole timeout. For
    	// example, with a timeout of 18000 ms and a reply at 5000 ms, the next wait is about 13000
    	// ms.
    	while ((DateTime.Now - beginning).TotalMilliseconds < timeout)
    	{
    		int newTimeout = timeout - (int)(DateTime.Now - beginning).TotalMilliseconds;
    		Console.WriteLine(DateTime.Now.ToLogTimeFormat() + " AdceRequestThread: waiting " + newTimeout);
    		// The newTimeout > 0 guard matters because elapsed time can pass the timeout between
    		// the loop test and the subtraction. WaitOne(-1) would wait forever, and other
    		// negative values throw.
    		if (newTimeout > 0 && messageReceivedEvent_.WaitOne(newTimeout))
    		{
    			// Only replies whose first data byte is the detection code are counted, built from
    			// the bytes after that code. Other indications are consumed and dropped, and a
    			// device answering twice is listed twice.
    			if (lastModemMessage_.Data[0] == (byte)MeterMessage.enCommandCode.CmdADCEdet)
    			{
    				RawData detectedAca = new RawData(lastModemMessage_.Data.ByteArray, 1, 6);
     				detectedAcaList.Add(detectedAca);
    				logClient_.Log(enLogLevel.enLogLevelInfo, "AdceRequest", "Detected device " + detectedAca.HexString);
    			}
    		}
    	}
    	 	
    	// Ack here means only that the request was posted; the list may still be empty.
    	return St7581Modem.enModemErrCode.Ack;
    }

    public St7581Modem.enModemErrCode AdceIndirectRequest(byte tctLevel, RawData targetAddress, out List<RawData> detectedAcaList, int timeout)
    {
    	detectedAcaList = new List<RawData>();
    	
    	// The target address goes in as the only repeater, and detections come back under the redo
    	// code instead.
    	RawData rd = modem_.ValbezaProtocol.ComposeRequest(new RawData("FFFFFFFFFF03"), new List<RawData>() { targetAddress }, GenericMeterProxy.enSecurityLevel.None, 0, "", "", string.Format("{0:X02}", (byte)MeterMessage.enCommandCode.CmdAdceDetectionAndAdceReq),  
                                                        string.Format("{0:X02}0000", tctLevel), 
                                                        timeout);
    	
    	messageReceivedEvent_.Reset();
    	St7581Modem.enModemErrCode err = modem_.PostRawMessage(new RawData(rd));
    	if (err != St7581Modem.enModemErrCode.Ack) return err;
    	
    	DateTime beginning = DateTime.Now;
    	while ((DateTime.Now - beginning).TotalMilliseconds < timeout)
    	{
    		int newTimeout = timeout - (int)(DateTime.Now - beginning).TotalMilliseconds;
    		Console.WriteLine(DateTime.Now.ToLogTimeFormat() + " AdceRequestThread: waiting " + newTimeout);
    		if (newTimeout > 0 && messageReceivedEvent_.WaitOne(newTimeout))
    		{
    			if (lastModemMessage_.Data[0] == (byte)MeterMessage.enCommandCode.CmdADCEredo)
    			{
    				RawData detectedAca = new RawData(lastModemMessage_.Data.ByteArray, 1, 6);
     				detectedAcaList.Add(detectedAca);
    				logClient_.Log(enLogLevel.enLogLevelInfo, "AdceRequest", "Detected device " + detectedAca.HexString);
    			}
    		}
    	}
    	
    	Console.WriteLine(DateTime.Now.ToLogTimeFormat() + " AdceRequestThread: finished with " + detectedAcaList.Count + " meters.");
     	
    	// Same meaning as in AdceRequest: Ack reports only the post, not any detection.
    	return St7581Modem.enModemErrCode.Ack;
    }

    public St7581Modem.enModemErrCode AdceIndirectRequest(byte tctLevel, RawData targetAddress, out List<RawData> detectedAcaList)
    {
    	return AdceIndirectRequest(tctLevel, targetAddress, out detectedAcaList, DEFAULT_ADCE_REQ_TIMEOUT);
    }
    
    public NetworkActivityResult SetTctLevel(RawData targetAddress, int tctLevel)
    {
    	return SetTctLevel(targetAddress, tctLevel, DEFAULT_TIMEOUT);
    }
    
    public NetworkActivityResult SetTctLevel(RawData targetAddress, int tctLevel, int timeout)
    {
    	return SetTctLevel(targetAddress, new List<RawData>(), tctLevel, timeout);
    }
    
    public NetworkActivityResult SetTctLevel(RawData targetAddress, IEnumerable<RawData> repeaterList, int tctLevel)
    {
    	return SetTctLevel(targetAddress, repeaterList, tctLevel, DEFAULT_TIMEOUT);
    }
    
    public NetworkActivityResult SetTctLevel(RawData targetAddress, IEnumerable<RawData> repeaterChain, int tctLevel, int timeout)
    {
    	RawData rd = modem_.ValbezaProtocol.ComposeRequest(targetAddress, repeaterChain, string.Format("{0:X02}", (byte)MeterMessage.enCommandCode.CmdAssignTCT), string.Format("{0:X02}", tctLevel), timeout);
    	
    	messageReceivedEvent_.Reset();
    	St7581Modem.enModemErrCode err = modem_.PostRawMessage(new RawData(rd));
    	// A post failure yields a result with only MediaResult set and no node results.
    	if (err != St7581Modem.enModemErrCode.Ack) return new NetworkActivityResult() { MediaResult = ModemErrorToMediaError(err) };
    	
      DateTime beginning = DateTime.Now;
      NetworkActivityResult networkActivityResult = new NetworkActivityResult() { MediaResult = ModemErrorToMediaError(St7581Modem.enModemErrCode.Ack) };

      while ((DateTime.Now - beginning).TotalMilliseconds < timeout)
      {
    		// Each wait uses the full timeout rather than the time left. Any received indication,
    		// whatever its code, returns from the method.
    		if (messageReceivedEvent_.WaitOne(timeout))
    		{
    			// For a CRP reply, repeaters up to and including the one matching CrpLastNode are
    			// Ack and the next one is Timeout. For example, with chain A, B, C and last node
    			// B, A and B are Ack and C is Timeout. If no repeater matches, all are Ack.
    			if (lastModemMessage_.IsCrp)
    			{
    			  for (int i = 0; i <= repeaterChain.Count() - 1; i++)
    			  {
    			  	if (repeaterChain.ElementAt(i).HexString != lastModemMessage_.CrpLastNode.HexString)
    			  	{
    			  		networkActivityResult.AddNodeResult(repeaterChain.ElementAt(i), NetworkActivityResult.enNetworkErrCode.Ack);
    			  	}
    			  	else
    			  	{
   			  			networkActivityResult.AddNodeResult(repeaterChain.ElementAt(i), NetworkActivityResult.enNetworkErrCode.Ack);
     			  		if (i+1 < repeaterChain.Count())
    			  		{
    			  			networkActivityResult.AddNodeResult(repeaterChain.ElementAt(i+1), NetworkActivityResult.enNetworkErrCode.Timeout);
    			  			break;
    			  		}
    			  	}
    			  }		
    			  
    			  // If the reply stopped at the final repeater, the target itself is marked
    			  // Timeout. For example, with chain A, B and last node B, A and B are Ack and the
    			  // target is Timeout.
    			  if (repeaterChain != null && repeaterChain.Count() > 0 && repeaterChain.Last().HexString == lastModemMessage_.CrpLastNode.HexString)
    			  {
    			  	networkActivityResult.AddNodeResult(targetAddress, NetworkActivityResult.enNetworkErrCode.Timeout);
    			  }
    			  		    			  	
       			return networkActivityResult;
    			}
    			else if (lastModemMessage_.IsAck)
    			{
    				networkActivityResult.SetTargetNodeResult(targetAddress, ModemErrorToMediaError(St7581Modem.enModemErrCode.Ack));
    			}
    			else
    			{
    				networkActivityResult.SetTargetNodeResult(targetAddress, ModemErrorToMediaError(St7581Modem.enModemErrCode.Nack));
    			}
    			
    			// For a plain Ack or Nack from the target, every repeater in the chain is recorded
    			// as Ack.
    			foreach (var repeater in repeaterChain)
    			{
    				networkActivityResult.AddNodeResult(repeater, ModemErrorToMediaError(St7581Modem.enModemErrCode.Ack));
    			}

 			  	return networkActivityResult;
    		}
      }
    	
    	// On timeout with no repeaters, the target is marked Timeout. With repeaters, only the
    	// first one is marked, since no node was confirmed.
    	if (repeaterChain.Count() == 0)
    	{
     		networkActivityResult.SetTargetNodeResult(targetAddress, ModemErrorToMediaError(St7581Modem.enModemErrCode.Timeout));
    	}
    	else
    	{
 	   		networkActivityResult.AddNodeResult(repeaterChain.First(), ModemErrorToMediaError(St7581Modem.enModemErrCode.Timeout));
    	}

    	return networkActivityResult;
    }
    
    
    private NetworkActivityResult.enNetworkErrCode ModemErrorToMediaError(St7581Modem.enModemErrCode err)
    {
    	switch (err)
    	{
    		case St7581Modem.enModemErrCode.Unknown:
    			return NetworkActivityResult.enNetworkErrCode.Unknown;
    		case St7581Modem.enModemErrCode.Ack:
    			return NetworkActivityResult.enNetworkErrCode.Ack;
    		case St7581Modem.enModemErrCode.Nack:
    			return NetworkActivityResult.enNetworkErrCode.Nack;
    		case St7581Modem.enModemErrCode.Timeout:
    			return NetworkActivityResult.enNetworkErrCode.Timeout;
    		default:
    			// Codes not listed above map to Unknown.
    			return NetworkActivityResult.enNetworkErrCode.Unknown;
    	}
    }

    
    void modem__OnMessageReceived(object sender, ModemMessageArgs e)
    {
    	// Other command codes neither replace the stored message nor wake a waiting request.
    	if (e.ModemMessage.CommandCode != ModemMessage.enCommandCode.MacData_Indication) return;
    	lastModemMessage_ = e.ModemMessage;
    	
    	// The message is stored before Set, so a woken request reads this message.
    	messageReceivedEvent_.Set();
    }
	}
}
