/*
 * Checks table-row support, with settable device type and software version.
 */
using System;

namespace ObvoFen.VersionDatabase {
    public interface IMeterVersionDb {
        bool RowIsSupported(int tableId, int rowId);

        int DeviceType {get;set;}
        Version SoftwareVersion { get; set; }
    }
}
