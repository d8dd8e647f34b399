using System;
using System.IO.Ports;

namespace ObvoFen.IO.Ports {
    /// <summary>
    /// Contains the arguments for the <see cref="SyncSerialPort.DataReceived"/> event.
    /// </summary>
    /// <inheritdoc />
    public class SyncSerialPortDataReceivedEventArgs : EventArgs {
        /// <summary>
        /// Both fields are set only through the private setters, which only the constructor calls,
        /// so the values stay fixed once the instance exists.
        /// </summary>
        private SerialData eventType;
        private byte[] receivedData;
        #region ==================== Constructors ====================
        /// <summary>
        /// Initializes a new instance of the <see cref="SyncSerialPortDataReceivedEventArgs"/> class.
        /// </summary>
        /// <param name="eventType">The type of the data received event type.</param>
        /// <param name="receivedData">The received data.</param>
        public SyncSerialPortDataReceivedEventArgs(SerialData eventType, byte[] receivedData) {
            EventType = eventType;
            // The array reference is kept exactly as passed, with no copy and no null check.
            // Listeners therefore see any later writes to that array, and null can reach them.
            ReceivedData = receivedData;
        }
        #endregion
        /// <summary>
        /// Gets the type of the data received event type.
        /// </summary>
        /// <value>
        /// The type of the data received event type.
        /// </value>
        public SerialData EventType {
            get => eventType;
            private set => eventType = value;
        }
        /// <summary>
        /// Gets the received data.
        /// </summary>
        /// <value>
        /// The received data.
        /// </value>
        public byte[] ReceivedData {
            get => receivedData;
            // The setter is private so that listeners cannot replace the array reference after
            // construction.
            private set => receivedData = value;
        }
    }
}
