/*
 * A binary download work order whose constructor sets its type to NetworkDownload and which
 * carries a list of packet numbers to send, null until assigned.
 */
using System;
using System.Collections.Generic;
using ObvoFen.Common;
using System.Xml.XPath;


namespace ObvoFen.Dh960Protocol
{
    public class Dh960NetworkDownloadWorkOrder : Dh960BinDownloadWorkOrder
    {

        public Dh960NetworkDownloadWorkOrder()
            : base()
        {
            Type = enType.NetworkDownload;
        }

        public List<int> PacketsToSend { get; set; }

    }
}
