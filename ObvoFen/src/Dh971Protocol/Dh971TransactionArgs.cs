using System;

namespace ObvoFen.Dh971Protocol
{
    /// <summary>
    /// Dh971 commands event data
    /// </summary>
    public class Dh971TransactionArgs : EventArgs
    {
        #region public fields

        /// <summary>
        /// Request
        /// </summary>
        public Dh971Message Request { get { return request_; } set { request_ = value; } }

        /// <summary>
        /// Reply
        /// </summary>
        public Dh971Message Reply { get { return reply_; } set { reply_ = value; } }
        #endregion

        #region protected fields

        /// <summary>
        /// Protocol request
        /// </summary>
        protected Dh971Message request_ = new Dh971Message();

        /// <summary>
        /// Protocol reply
        /// </summary>
        protected Dh971Message reply_ = new Dh971Message();
        #endregion
    }

}
