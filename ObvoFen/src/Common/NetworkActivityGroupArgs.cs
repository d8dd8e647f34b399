/*
 * Carries a list of per-meter communication statistics as event arguments.
 */
using System;
using System.Collections.Generic;
using System.Timers;

namespace ObvoFen.Common
{
    class NetworkActivityGroupArgs:EventArgs
    {
        public List<MeterCommStatistics> Results { get; set; }
        public NetworkActivityGroupArgs() : base() { }
    }
}
