/*
 * Sits between a Dh960 channel emulator and the code that serves meter data. Assigning
 * ChannelEmulator subscribes to the emulator's request and session events. Each request is decoded
 * by opcode into a Dh960WorkOrder, and IncomingWorkOrder, IncomingReprog100 or IncomingCommand
 * hands it to subscribers, who fill in its report. The dispatcher then writes the reply id and
 * reply data into the same event arguments. Session events move Status and raise PropertyChanged
 * and StatusChanged for observers. ByteLenList must already hold row lengths before write requests
 * arrive. ChannelEmulator must be set before Enabled, ProtocolDescription, EmulationLayers or
 * CloseSession are used, because they call the emulator directly.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using ObvoFen.Common;
using ObvoFen.DeviceEmulation;
using ObvoFen.Dh960Protocol;

namespace ObvoFen.Dh960Protocol
{
    /// <summary>
    /// From a Dh960 emulation perspective a dispatcher
    /// is a device that handles Dh960 Work Orders.
    /// </summary>
    public class Dh960Dispatcher : INotifyPropertyChanged
    {
        #region Events
        /// <summary>
        /// Raised before any decoding. A subscriber that sets ev.Handled stops all processing here,
        /// and ev.Reply stays exactly as that subscriber left it.
        /// </summary>
        public event EventHandler<Dh960TransactionArgs>  PreviewIncomingMessage;
        /// <summary>
        /// Raised for read and write opcodes. A subscriber must set Handled and fill
        /// WorkOrder.Report; otherwise the dispatcher returns without completing the reply.
        /// </summary>
        public event EventHandler<Dh960IncomingWorkOrder> IncomingWorkOrder;
        /// <summary>
        /// The subscriber receives the raw request and the report to fill. Handled is not checked,
        /// so a reply is always built.
        /// </summary>
        public event EventHandler<Dh960IncomingReprog100> IncomingReprog100;
        /// <summary>
        /// Raised for opcode 118 with a work order that carries no items.
        /// </summary>
        public event EventHandler<Dh960IncomingCommand> IncomingCommand;
        #endregion events

        #region DH960 Command Dispatcher
        /// <summary>
        /// Construtor.
        /// </summary>
        public Dh960Dispatcher()
        {
            // Both setters raise PropertyChanged, which has no subscribers yet during
            // construction.
            Name = "Dh960";
            Description = "Dh960 Dispatcher";
        }

        /// <summary>
        /// Provides the protocol emulator to be managed by this
        /// dispatcher.
        /// </summary>
        public IDh960ChannelEmulator ChannelEmulator
        {
            get { return channelEmulator_; }
            // The old emulator's handlers are removed first, so setting it twice sends each
            // request once.
            set
            {
                // The check matters only on the first assignment, when no emulator is attached
                // yet.
                if (channelEmulator_ != null)
                {
                    channelEmulator_.OnRequest -= new EventHandler< Dh960TransactionArgs >( protocolEmulator__OnRequest );
                    channelEmulator_.OnInvalidRequest -= new EventHandler<Dh960TransactionArgs>(protocolEmulator__OnInvalidRequest);
                    channelEmulator_.OnNegotiationBegin -= new EventHandler(protocolEmulator__OnNegotiationBegin);
                    channelEmulator_.OnSessionClosed -= new EventHandler(protocolEmulator__OnSessionClosed);
                    channelEmulator_.OnSessionEstablished -= new EventHandler(protocolEmulator__OnSessionEstablished);
                }
                // The value is dereferenced right away, so it must not be null.
                channelEmulator_ = value;

                // event subscribe
                channelEmulator_.OnRequest += new EventHandler< Dh960TransactionArgs >( protocolEmulator__OnRequest );
                channelEmulator_.OnInvalidRequest += new EventHandler<Dh960TransactionArgs>(protocolEmulator__OnInvalidRequest);
                channelEmulator_.OnNegotiationBegin += new EventHandler(protocolEmulator__OnNegotiationBegin);
                channelEmulator_.OnSessionClosed += new EventHandler(protocolEmulator__OnSessionClosed);
                channelEmulator_.OnSessionEstablished += new EventHandler(protocolEmulator__OnSessionEstablished);

                // Setting Status here also raises StatusChanged, so observers learn the starting
                // state from the emulator's IsOk.
                if (channelEmulator_.IsOk)
                {
                    Status = enDh960ChannelStatus.Idle;
                }
                else
                {
                    Status = enDh960ChannelStatus.Error;
                }
            }
        }


        /// <summary>
        /// Expected data length per row, keyed by (tableId &lt;&lt; 8) + rowId. For example, table
        /// 0x12 row 0x05 is key 0x1205. Write requests use it to split their payload, and a row
        /// missing from the list makes the whole write fail with Nack.
        /// </summary>
        protected SortedList<int, int> byteLenList_ = new SortedList<int, int>( );
        /// <summary>
        /// The caller fills this list; the dispatcher only reads it, through GetByteLen.
        /// </summary>
        public SortedList<int, int> ByteLenList
        {
            get { return byteLenList_; }
        }
        #endregion dispatch

        #region delegated events

        /// <summary>
        /// Handles the invalid request event.
        /// </summary>
        /// <param name="Sender">sender.</param>
        /// <param name="ev">event parameter.</param>
        private void protocolEmulator__OnInvalidRequest(object Sender, Dh960TransactionArgs ev)
        {

        }


        /// <summary>
        /// Handle the emulator RX event
        /// </summary>
        /// <param name="Sender">sender</param>
        /// <param name="ev">event parameter.</param>
        private void protocolEmulator__OnRequest( object Sender, Dh960TransactionArgs ev )
        {
            // Every request goes through here: the payload becomes a work order, subscribers
            // answer it, and their report is turned into ev.Reply.Id and ev.Reply.Data.
            byte tableId;
            byte rowId;
            

            Dh960WorkOrder wo = new Dh960WorkOrder( );

            Dh960WorkOrderItem item = new Dh960WorkOrderItem( );

            ArrayList data = new ArrayList( );

            // The report starts as Nack, so a read or command that no subscriber marks Ok is
            // answered with Nack.
            wo.Report.OverallResult = Dh960Report.enReportResult.Nack;
            // The target address is copied so subscribers can match the order against the meter
            // they emulate.
            wo.TargetAddress.HexString = ev.Request.TargetAddress.HexString;
            // raise un-resolved event.
            if( PreviewIncomingMessage != null )
            {
                PreviewIncomingMessage( this, ev );
                // don't process here.
                if( ev.Handled )
                {
                    return;
                }
            }


            // Opcodes that GetReplyCode does not map get NONE_000 here. The write, reprog and
            // command cases below overwrite it with Ack or Nack anyway.
            ev.Reply.Id = GetReplyCode( ev.Request.Id );

            // An id outside the known opcodes falls to the default branch and is Nacked.
            switch( (Dh960CommandDictionary.enOpCodes)ev.Request.Id )
            {
                case Dh960CommandDictionary.enOpCodes.READ_REQ_002:
                    wo.Type = Dh960WorkOrder.enType.Read;

                    // data should contatin pairs of Id's
                    if( ( ev.Request.Data.ByteLen % 2 ) == 0 )
                    {

                        // Each byte pair becomes one item. For example, payload 01 03 02 07 gives
                        // items (table 1, row 3) and (table 2, row 7). An odd length, such as 3
                        // bytes, skips the loop and is Nacked further down.
                        for( int i = 0; i < ev.Request.Data.ByteLen; i += 2)
                        {
                            tableId = ev.Request.Data[i];
                            rowId = ev.Request.Data[i + 1];

                            item = wo.AddItem( );
                            item.TableId = tableId;
                            item.RowId = rowId;
                        }

                        if (IncomingWorkOrder != null)
                        {
                            Dh960IncomingWorkOrder args = new Dh960IncomingWorkOrder( ) { WorkOrder = wo };
                            IncomingWorkOrder( this, args );
                            // An order that no meter took (another address) stays unanswered.
                            if( !args.Handled ) return;
                        }
                        // Reply data is the raw data of every report item, concatenated in report
                        // order. Two items of 2 and 4 bytes give a 6-byte reply.
                        if( wo.Report.OverallResult == Dh960Report.enReportResult.Ok )
                        {
                            foreach( Dh960ReportItem repItem in wo.Report.ItemList )
                            {
                                for( int i = 0; i < repItem.RawData.ByteLen ; i++ )
                                {
                                    data.Add( repItem.RawData[i] );
                                }
                            }

                            // Reply data is set only on success; a failure gets the Nack code
                            // below.
                            ev.Reply.Data.ByteArray = (byte [])data.ToArray( typeof( byte ) );
                        }
                        else
                        {
                            ev.Reply.Id = channelEmulator_.Nack;
                        }
                    }
                    else
                    {
                        ev.Reply.Id = channelEmulator_.Nack;
                    }
                    break;

                case Dh960CommandDictionary.enOpCodes.READTAB_REQ_006:
                    wo.Type = Dh960WorkOrder.enType.Read;

                    // Byte 0 is the single table id and every following byte is a row; an empty
                    // request is Nacked.
                    if( ev.Request.Data.ByteLen == 0 )
                    {
                        ev.Reply.Id = channelEmulator_.Nack;
                        break;
                    }
                    // The table id is added to the reply data first, so the reply echoes it ahead
                    // of the row data. Request 05 01 02 yields items (5,1) and (5,2), and a reply
                    // of 05 followed by both rows' bytes.
                    tableId = ev.Request.Data[0];
                    data.Add( tableId );

                    // A request holding only the table byte produces an order with no items.
                    for( int i = 1; i < ev.Request.Data.ByteLen; i ++ )
                    {
                        rowId = ev.Request.Data[i];
                        item = wo.AddItem( );
                        item.TableId = tableId;
                        item.RowId = rowId;
                    }

                    if (IncomingWorkOrder != null)
                    {
                        Dh960IncomingWorkOrder args = new Dh960IncomingWorkOrder() { WorkOrder = wo };
                        IncomingWorkOrder(this, args);
                        // An order that no meter took (another address) stays unanswered.
                        if( !args.Handled ) return;
                    }

                    if( wo.Report.OverallResult == Dh960Report.enReportResult.Ok )
                    {
                        foreach( Dh960ReportItem repItem in wo.Report.ItemList )
                        {
                            for( int i = 0; i < repItem.RawData.ByteLen ; i++ )
                            {
                                data.Add( repItem.RawData[i] );
                            }
                        }
                    }
                    else
                    {
                        ev.Reply.Id = ( Sender as IDh960ChannelEmulator ).Nack;
                    }
                    // This runs on both paths. On failure the reply carries the Nack code and only
                    // the table id byte.
                    ev.Reply.Data.ByteArray = (byte [])data.ToArray( typeof( byte ) );                    
                    break;

                case Dh960CommandDictionary.enOpCodes.WRITETAB_REQ_10:
                case Dh960CommandDictionary.enOpCodes.WRITETAB_REQ_AUTH_110:
                    wo.Type = Dh960WorkOrder.enType.Write;

                    if( ev.Request.Data.ByteLen == 0 )
                    {
                        ev.Reply.Id = channelEmulator_.Nack;
                        break;
                    }
                    // Payload layout is the table id, then repeated pairs of a row id followed by
                    // that row's bytes. With key 0x0102 mapped to 2, request 01 02 AA BB gives
                    // item (1,2) with data AA BB.
                    tableId = ev.Request.Data[0];

                    int dataIndex = 1;
                    int rawDataLen;            
                    int byteIndex;

                    while (dataIndex < ev.Request.Data.ByteLen)
                    {
                        rowId = ev.Request.Data[dataIndex];
                        dataIndex++;

                        item = wo.AddItem( );
                        item.TableId = tableId;
                        item.RowId = rowId;

                        // Zero means the row is not in ByteLenList.
                        rawDataLen = GetByteLen( tableId, rowId );
                        if( rawDataLen == 0 )
                        {
                            // bad row.
                            ev.Reply.Id = channelEmulator_.Nack;
                            // Stops at once: items already parsed are dropped, no subscriber sees
                            // them, and the Nack is sent.
                            ev.Handled = true;
                            return;
                        }

                        // A new byte array is zero-filled, so when the payload ends early the
                        // item's remaining bytes stay zero.
                        item.RawData.ByteArray = new byte[ rawDataLen ] ;

                        for( byteIndex = 0; byteIndex < rawDataLen && ( dataIndex + byteIndex ) < ev.Request.Data.ByteLen;  byteIndex ++ )
                        {
                            item.RawData[byteIndex] = ev.Request.Data[dataIndex + byteIndex];
                        }

                        // Moves past only the bytes actually copied, which puts dataIndex on the next row
                        // id.
                        dataIndex += byteIndex;
                    }

                    if (IncomingWorkOrder != null)
                    {
                        Dh960IncomingWorkOrder args = new Dh960IncomingWorkOrder() { WorkOrder = wo };
                        IncomingWorkOrder(this, args);
                        // An order that no meter took (another address) stays unanswered.
                        if( !args.Handled ) return;
                        // let it to provide a reply if any.
                        ev.Reply.Data = args.AdditionalData ?? ev.Reply.Data;
                    }

                    // Write replies carry only Ack or Nack, replacing the code from GetReplyCode.
                    if( wo.Report.IsOk )
                    {
                        ev.Reply.Id = channelEmulator_.Ack;
                    }
                    else
                    {
                        ev.Reply.Id = channelEmulator_.Nack;
                    }
                    break;

                // No items are parsed for this opcode; the subscriber reads the request bytes
                // directly.
                case Dh960CommandDictionary.enOpCodes.REPROG_100:
                    if (IncomingReprog100 != null)
                    {
                        Dh960IncomingReprog100 args = new Dh960IncomingReprog100() { Request = ev.Request, Report = wo.Report };
                        IncomingReprog100(this, args);

                        // let it to provide a reply if any.
                        ev.Reply.Data = args.AdditionalData ?? ev.Reply.Data;
                    }

                    // Logs each reprogram payload as hex with a timestamp on the console.
                    Console.WriteLine(DateExtender.ToLogTimeFormat(DateTime.Now) + " Reprog100: " + ev.Request.Data.HexString);

                    // The reply id comes from the report the subscriber filled, whether or not any
                    // subscriber exists.
                    if (wo.Report.IsOk)
                    {
                        ev.Reply.Id = channelEmulator_.Ack;
                    }
                    else
                    {
                        ev.Reply.Id = channelEmulator_.Nack;
                    }
                    break;

				case Dh960CommandDictionary.enOpCodes.COMMAND_REQ_AUTH_118:
					if (IncomingCommand != null)
					{
						Dh960IncomingCommand args = new Dh960IncomingCommand() { Code = Dh960CommandDictionary.enOpCodes.COMMAND_REQ_AUTH_118, WorkOrder = wo };
						IncomingCommand(this, args);

						// let it to provide a reply if any.
						ev.Reply.Data = args.AdditionalData ?? ev.Reply.Data;
					}

					// With no subscriber the report keeps the Nack set at the start, so the
					// command is Nacked.
					if (wo.Report.OverallResult == Dh960Report.enReportResult.Ok)
					{
						ev.Reply.Id = channelEmulator_.Ack;
					}
					else
					{
						ev.Reply.Id = channelEmulator_.Nack;
					}
					break;


				default:
                    ev.Reply.Id = channelEmulator_.Nack;
                    break;
            }//switch
            // Reached after every switch branch, Nacks included. Of the early returns, only the
            // bad-row write sets Handled itself; the others leave it as they found it.
            ev.Handled = true;
        }


        /// <summary>
        /// Helper function to obtain the expected length of the
        /// raw data given its table and row.
        /// </summary>
        /// <param name="tableId">table</param>
        /// <param name="rowId">row</param>
        /// <returns>the number of bytes of the row struct</returns>
        private int GetByteLen(byte tableId, byte rowId)
        {
            // For example, table 0x02 row 0x10 gives key 0x0210, which is 528.
            int key = ( tableId << 8 ) + rowId;

            if( byteLenList_.ContainsKey( key ) )
            {
                return byteLenList_[key];
            }

            // Zero stands for "unknown row". A row registered with length 0 therefore looks the
            // same to the write parser.
            return 0;
        }

        /// <summary>
        /// Delegates to the observers that the protocol emulator
        /// has established the session.
        /// </summary>
        /// <param name="Sender">sender</param>
        /// <param name="ev">event parameter.</param>
        private void protocolEmulator__OnSessionEstablished( object Sender, EventArgs ev )
        {
            // ProtocolDescription is re-announced because its text embeds the emulator's status.
            Status = enDh960ChannelStatus.InSession;
            NotifyPropertyChanged( "ProtocolDescription" );
        }

        /// <summary>
        /// Delegates to the observers that the emulator has closed the session.
        /// </summary>
        /// <param name="Sender">sender.</param>
        /// <param name="ev">event parameter.</param>
        private void protocolEmulator__OnSessionClosed( object Sender, EventArgs ev )
        {
            // Returning to Idle here is what makes the dispatcher ready for the next session.
            Status = enDh960ChannelStatus.Idle;
            NotifyPropertyChanged( "ProtocolDescription" );
        }

        /// <summary>
        /// Delegates to the observers that the emulator is negotiating the session.
        /// </summary>
        /// <param name="Sender">sender</param>
        /// <param name="ev">event parameter</param>
        private void protocolEmulator__OnNegotiationBegin( object Sender, EventArgs ev )
        {
            // Each session handler sets Status, which raises both PropertyChanged and
            // StatusChanged, before re-announcing ProtocolDescription.
            Status = enDh960ChannelStatus.NegotiatingSession;
            NotifyPropertyChanged( "ProtocolDescription" );
        }

        #endregion delegated events


        #region utilities
        /// <summary>
        /// Only three request opcodes map to a response code. WRITETAB_REQ_AUTH_110 answers with
        /// WRITETAB_RESP_111. Every other id, including WRITETAB_REQ_10 and REPROG_100, gets
        /// NONE_000.
        /// </summary>
        private byte GetReplyCode( byte requestId )
        {
            byte replyCode;

            switch( (Dh960CommandDictionary.enOpCodes)requestId )
            {
                case Dh960CommandDictionary.enOpCodes.READTAB_REQ_006:
                    replyCode = (byte)Dh960CommandDictionary.enOpCodes.READTAB_RESP_006;
                    break;

                case Dh960CommandDictionary.enOpCodes.WRITETAB_REQ_AUTH_110:
                    replyCode = (byte)Dh960CommandDictionary.enOpCodes.WRITETAB_RESP_111;
                    break;

                case Dh960CommandDictionary.enOpCodes.READ_REQ_002:
                    replyCode = (byte)Dh960CommandDictionary.enOpCodes.READ_RESP_002;
                    break;

                default:
                    replyCode = (byte)Dh960CommandDictionary.enOpCodes.NONE_000;
                    break;
            }

            return replyCode;

        }

        #endregion utilities

        #region interface 
        public event PropertyChangedEventHandler PropertyChanged;
        
        protected void NotifyPropertyChanged( string  propertyName )
        {
            if( PropertyChanged != null )
            {
                PropertyChanged( this, new PropertyChangedEventArgs( propertyName ) );
            }
        }

        /// <summary>
        /// The setter notifies on every assignment, even when the value is unchanged.
        /// </summary>
        public enDh960ChannelStatus Status
        {
            get { return status_; }
            set 
            { 
                status_ = value;
                NotifyPropertyChanged( "Status" );
                if( StatusChanged != null )
                {
                    StatusChanged( this, new EventArgs( ) );
                }
            }
        }

        public string Name
        {
            get { return name_; }
            set { name_ = value; NotifyPropertyChanged( "Name" ); }
        }

        public string Description
        {
            get { return description_; }
            set { description_ = value; NotifyPropertyChanged( "Description" ); }
        }

        public string LastError
        {
            get { return errorDescription_; }
            set { errorDescription_ = value; NotifyPropertyChanged( "ErrorDescription" ); }
        }

        public string UniqueKey
        {
            get{ return uniqueKey_; }
            set{ uniqueKey_ = value; NotifyPropertyChanged( "UniqueKey" );  }
        }

        /// <summary>
        /// Returns the emulator's description, then "::", then the name of the emulator's own
        /// status rather than this dispatcher's. An emulator described as D that is in state Idle
        /// yields "D::Idle". The emulator must implement IChannelEmulatorInfo.
        /// </summary>
        public string ProtocolDescription
        {
            get
            {
                string ret = ( channelEmulator_ as IChannelEmulatorInfo ).Description;
                string status = Enum.GetName( typeof( enDh960ChannelStatus ), channelEmulator_.Status );

                ret += "::" + status;

                return ret;
            }
        }

        /// <summary>
        /// A new two-entry collection is built on every get: a fixed entry for this dispatcher,
        /// then one taken from the emulator.
        /// </summary>
        public ObservableCollection<EmulationLayerInfo> EmulationLayers
        {
            get
            {
                ObservableCollection< EmulationLayerInfo > ret = new ObservableCollection<EmulationLayerInfo>();

                ret.Add( new EmulationLayerInfo( ) { Name= "Dh960 Dispatcher", Description = "Delivers Dh960 Work Orders coming from the protocolo layer", IsOk = true, ErrorDescription = "" });

                ret.Add( new EmulationLayerInfo( ) 
                         {  
                            Name = ( channelEmulator_ as IChannelEmulatorInfo ).Name, 
                            Description = ( channelEmulator_ as IChannelEmulatorInfo ).Description,
                            IsOk = ( channelEmulator_ as IChannelEmulatorInfo ).IsOk
                         });

                return ret;
            }
        }


        public bool Enabled
        {
            get
            {
                // Any status other than Disabled counts as enabled, including Error.
                return status_ != enDh960ChannelStatus.Disabled;
            }

            set
            {
                // Starting or stopping the emulator comes before the status change, so observers
                // see the new status only after the emulator has been switched.
                if( value )
                {
                    ( channelEmulator_ as IChannelEmulatorInfo ).Start( );
                    Status = enDh960ChannelStatus.Idle;
                }
                else
                {
                    ( channelEmulator_ as IChannelEmulatorInfo ).Stop( );
                    Status = enDh960ChannelStatus.Disabled;
                }
            }
        }

        public void CloseSession()
        {
            channelEmulator_.CloseSession();
        }

        public event EventHandler StatusChanged;

        #endregion interface

        #region Data Members

        /// <summary>
        /// Protocol emulator under control.
        /// </summary>
        protected IDh960ChannelEmulator channelEmulator_;


        /// <summary>
        /// Holds the enum's default value until ChannelEmulator or Enabled assigns it.
        /// </summary>
        protected enDh960ChannelStatus status_;
        protected string name_;
        protected string description_;
        protected string errorDescription_;
        protected string uniqueKey_;
        #endregion Data Mambers
    }
}
