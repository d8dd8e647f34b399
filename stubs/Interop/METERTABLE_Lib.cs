// Stand-in for the METERTABLE COM type library (meter table model database), which cannot be had here.
namespace METERTABLE_Lib {
    public enum enAccessMode { amAccessNone, amAccessReadOnly, amAccessWriteOnly, amAccessFull }
}
