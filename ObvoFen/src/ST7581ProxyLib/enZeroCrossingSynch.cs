/*
 * Zero-crossing mode: Synchronous has value 0 and Asyncrhonous has value 1.
 */
namespace ObvoFen.ST7581ProxyLib {
    public enum enZeroCrossingSynch {
        Synchronous,

        Asyncrhonous
    }
}
