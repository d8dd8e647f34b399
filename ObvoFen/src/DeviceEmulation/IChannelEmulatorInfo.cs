/*
 * Describes an emulated channel for display and control: names, key, last error, layers, an enable
 * flag, health, Start and Stop reporting success, and StatusChanged.
 */
using System;
using System.Collections.ObjectModel;

namespace ObvoFen.DeviceEmulation {
    public interface IChannelEmulatorInfo {
        event EventHandler StatusChanged;

        string Name { get; }
        string Description { get; }
        string UniqueKey { get; set; }
        string LastError { get; }
        string ProtocolDescription { get; }
        ObservableCollection<EmulationLayerInfo> EmulationLayers { get; }
        bool IsEnabled { get; set; }
        bool IsOk { get; }


        bool Start();
        bool Stop();

    }
}
