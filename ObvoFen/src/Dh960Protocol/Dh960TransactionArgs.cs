/*
 * Carries one request and reply pair through a transaction event. A handler fills Reply and sets
 * Handled, which is false by default, to ask the raiser to send it.
 */
using System;
using System.CodeDom;
using ObvoFen.Common;

namespace ObvoFen.Dh960Protocol
{
    public class Dh960TransactionArgs : EventArgs
    {
        public ObvoFen.Dh960Protocol.Dh960Message Request
        {
            get { return request_; }
            set { request_ = value; }
        }

        public ObvoFen.Dh960Protocol.Dh960Message Reply
        {
            get { return reply_; }
            set { reply_ = value; }
        }

        public bool Handled
        {
            get;
            set;
        }

        /// <summary>
        /// Both messages start as empty instances, so a handler can set Reply fields without
        /// creating one first.
        /// </summary>
        protected ObvoFen.Dh960Protocol.Dh960Message request_ = new Dh960Message();
        protected ObvoFen.Dh960Protocol.Dh960Message reply_ = new Dh960Message();

    }
}
