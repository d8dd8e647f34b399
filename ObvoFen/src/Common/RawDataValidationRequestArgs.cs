/*
 * Event arguments pairing a RawData value with a settable flag holding the outcome of its
 * validation.
 */
using System;

namespace ObvoFen.Common
{
    public class RawDataValidationRequestArgs : EventArgs
    {
        public RawData RawData { get; set; }

        public bool ValidationOk { get; set; }
    }
}
