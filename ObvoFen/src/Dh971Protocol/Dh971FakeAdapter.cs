/*
 * Emulates a Dh971 adapter entirely in memory. Connect and IsConnected always report success, and
 * Disconnect does nothing. Work orders are dispatched by type: Write stores each row under a
 * "TTRR" hex key in a hashtable, Read returns what that key holds, and Set returns an empty
 * report. A row that was never written reads as zero bytes of its requested length. AddtoCache
 * seeds the same hashtable under the same key, so seeded rows are also visible to Read.
 */
using System;
using System.Linq;
using System.Collections;
using ObvoFen.LvcProxyLib;

namespace ObvoFen.Dh971Protocol
{
    public class Dh971FakeAdapter : IDh971Adapter
    {

        #region IDh971Adapter Members

        /// <summary>
        /// None and any unknown type throw InvalidOperationException. The other three types return
        /// true.
        /// </summary>
        bool IDh971Adapter.ExecuteTransaction(Dh971WorkOrder wo, out Dh971Report report)
        {
            bool ret = false;

            switch (wo.Type)
            {
                case Dh971WorkOrder.enWorkOrderType.None:
                    throw new InvalidOperationException( "Invalid Work Order Type" );

                case Dh971WorkOrder.enWorkOrderType.Read:
                    ret = Read( wo, out report );
                    break;

                case Dh971WorkOrder.enWorkOrderType.Write:
                    ret = Write( wo, out report );
                    break;

                case Dh971WorkOrder.enWorkOrderType.Set:
                    ret = Set( wo, out report );
                    break;

                default:
                    throw new InvalidOperationException("Invalid Work Order Type");
            }//switch

            return ret;
        }

        /// <summary>
        /// Every item is reported Ok, and the report's error code is ERR_ACK, whatever the cache
        /// holds.
        /// </summary>
        protected bool Read( Dh971WorkOrder wo, out Dh971Report report )
        {
            report = new Dh971Report( );

            report.OverallResult = Dh971Report.enReportResult.Ok;
            report.DhErrCode = ZVEIOBJECTSLIBLib.enErrCode.ERR_ACK;


            Dh971WorkOrderItem woItem;
            Dh971ReportItem repItem;

            foreach( Dh971WorkOrderItem item in wo.Items )
            {
                repItem = report.AddItem();
                woItem = GetFromCache( item );
                repItem.AccessMode  = woItem.AccessMode;
                repItem.ByteLen     = woItem.ByteLen;
                repItem.IsOptional  = woItem.IsOptional;
                repItem.RawData     = woItem.RawData;
                repItem.Result      = Dh971Report.enReportResult.Ok;
                repItem.RowId       = woItem.RowId;
                repItem.TableId     = woItem.TableId;
            }


            return true;
        }

        protected bool Write(Dh971WorkOrder wo, out Dh971Report report)
        {
            report = new Dh971Report();
            report.OverallResult = Dh971Report.enReportResult.Ok;
            report.DhErrCode = ZVEIOBJECTSLIBLib.enErrCode.ERR_COMM;

            Dh971WorkOrderItem woItem;
            Dh971ReportItem repItem;
            string key;

            foreach (Dh971WorkOrderItem item in wo.Items)
            {
                repItem = report.AddItem();

                // For example, table 0x1A row 0x03 gives key "1A03".
                key = string.Format("{0:X2}{1:X2}", item.TableId, item.RowId);

                if (cache_.ContainsKey( key ) )
                {
                    woItem = (Dh971WorkOrderItem)cache_[key];
                }
                else
                {
                    // On the first write to a row, the incoming item object itself becomes the
                    // cache entry.
                    woItem = (Dh971ReportItem)item;

                    cache_[key] = woItem;
                }
                // write data
                woItem.RawData = item.RawData;

                repItem.TableId = woItem.TableId;
                repItem.RowId   = woItem.RowId;
                repItem.ByteLen = woItem.ByteLen;
                repItem.RawData = woItem.RawData;

                repItem.Result = Dh971Report.enReportResult.Ok;
            }

            return true;
        }

        /// <summary>
        /// The report has no items and its OverallResult is left unset.
        /// </summary>
        protected bool Set(Dh971WorkOrder wo, out Dh971Report report)
        {
            report = new Dh971Report();


            return true;
        }


        /// <summary>
        /// The fake adapter is always treated as connected.
        /// </summary>
        bool IDh971Adapter.IsConnected()
        {
            return true;
        }

        bool IDh971Adapter.Connect()
        {
            return true;

        }

        void IDh971Adapter.Disconnect()
        {

        }

        #endregion



        protected Dh971WorkOrderItem GetFromCache(Dh971WorkOrderItem item)
        {
            Dh971WorkOrderItem ret = null;

            string key;

            if (item.CellId == Dh971WorkOrderItem.INVALID_CELL_ID && item.RowStruct != null)  // um raw data
            {
                for (int i = 0; i < item.RowStruct.Length; i++)
                {
                    key = string.Format("{0:X2}:{1:X4}:{2:X2}", item.TableId, item.RowId, item.RowStruct[i]);

                    if (cache_.Contains(key))
                    {
                        Dh971WorkOrderItem cached = (Dh971WorkOrderItem)cache_[key];
                    }
                }
            }

            // Write and AddtoCache keep whole items under the "TTRR" key.
            key = string.Format("{0:X2}{1:X2}", item.TableId, item.RowId);
            if (ret == null && cache_.ContainsKey(key))
                ret = (Dh971WorkOrderItem)cache_[key];

            // A row that Write has not stored reads as ByteLen zero bytes.
            if (ret == null)
            {
                ret = new Dh971WorkOrderItem();
                ret.TableId     = item.TableId;
                ret.RowId       = item.RowId;
                ret.AccessMode  = item.AccessMode;
                ret.IsOptional  = item.IsOptional;
                ret.ByteLen     = item.ByteLen;
                // The data array is zero-filled and sized from the requested ByteLen.
                ret.RawData     = new byte[item.ByteLen];
            }

            return ret;
        }

        /// <summary>
        /// If the row is already cached, the stored item is returned as is and value is not
        /// applied. The byte cast wraps lengths above 255; for example, 256 bytes gives ByteLen 0.
        /// </summary>
        protected Dh971WorkOrderItem AddtoCache( byte tableId, byte rowId, byte [] value )
        {
            string key = string.Format( "{0:X2}{1:X2}", tableId, rowId );
             Dh971WorkOrderItem item;

             if (cache_.ContainsKey(key))
             {
                 item = (Dh971WorkOrderItem)cache_[key];
             }
             else
             {
                 item = new Dh971WorkOrderItem();
                 item.TableId     = tableId;
                 item.RowId       = rowId;
                 item.AccessMode  = MeterProxyLib.enAccessMode.Full;
                 item.ByteLen     = (byte)value.Length;
                 item.RawData     = value;

                 cache_[key] = item;
             }

             return item;
        }

       #region data members

        /// <summary>
        /// The only state the adapter keeps. It maps string keys to Dh971WorkOrderItem, is shared
        /// by Read, Write and AddtoCache, and lasts as long as the adapter does.
        /// </summary>
        Hashtable cache_= new Hashtable( );
       #endregion data member
    }
}
