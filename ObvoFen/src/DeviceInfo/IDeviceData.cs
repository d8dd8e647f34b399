/*
 * Stored device data contract: ID, creator and owner, an ownership check, loading by file name or
 * by ID and path, and saving, each reporting Ok or Error.
 */
using ObvoFen.Common;

namespace ObvoFen.DeviceInfo {
    public enum enLoadResult {
        Ok,
        Error
    }

    public enum enSaveResult {
        Ok,
        Error
    }

    public enum enDeviceType {
        ValbezaMeter
    }

    public interface IDeviceData {
        RawData ID { get; set; }
        MeterUser Creator { get; set;  }
        MeterUser Owner { get; set;  }
        bool IsMine { get; }
        enDeviceType DeviceType { get; }

        bool IsOwnedBy(MeterUser user);

        enLoadResult Load(string fileName);
        enLoadResult Load(RawData id, string path);
        enSaveResult Save(string path);
    }
}
