/*
 * Event arguments that carry a single ModemMessage.
 */
using System;

namespace ObvoFen.ST7581ProxyLib
{
    public class ModemMessageArgs : EventArgs
    {
        public ModemMessage ModemMessage { get; set; }
    }
}
