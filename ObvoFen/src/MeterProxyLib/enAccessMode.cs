/*
 * Four access levels with values 0 to 3, from None to Full.
 */
namespace ObvoFen.MeterProxyLib {
    public enum enAccessMode {
        None,
        ReadOnly,
        WriteOnly,
        Full
    }
}
