using System;

namespace ObvoFen.SocketLib
{
    /// <summary>
    /// Request and Reply can both be set by handlers. Reply is the answer the server sends back.
    /// </summary>
    public class MessageReceivedArgs : System.EventArgs
    {
        #region Properties

        /// <summary>
        /// Request sent by the client.
        /// </summary>
        public GenericMessage Request { get; set; }

        /// <summary>
        /// Reply sent by the server.
        /// </summary>
        public GenericMessage Reply { get; set; }

        #endregion
    }
}
