/*
 * Two deviation settings: ZeroPointFive has value 0 and One has value 1.
 */
namespace ObvoFen.ST7581ProxyLib {
    public enum enDeviation {
        ZeroPointFive, // 0.5Hz
        One            // 1Hz
    }
}
