/*
 * Numbers an ordered list of emulator disks as consecutive PCI devices and as virtio names (vda,
 * vdb, …). From these it builds a comma-joined boot device list and a semicolon-joined map from
 * device name to partition name. Both strings are computed once in the constructor from the list
 * order, so changing the list through BlockDevices afterwards does not update them. Disposing
 * disposes every disk once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Google.Hpe.Utils;
namespace Google.Hpe.Service.KiwiEmulator
{
    public class EmulatorBlockDevices : IDisposable
    {
        public record BlockDevice
        {
            public EmulatorDiskSetting Disk { get; set; } = null!;
            public bool IsNamedPartition { get; set; }
            public string? PartitionName { get; set; }
        }
        public string BootDevices { get; }
        public string PartitionMap { get; }
        private readonly List<BlockDevice> _blockDevices;
        private AtomicBoolean _disposedValue;
        public EmulatorBlockDevices(List<BlockDevice> blockDevices)
        {
            _blockDevices = blockDevices;
            BootDevices = GetBootDevices();
            PartitionMap = GetPartitionMap();
        }
        public List<BlockDevice> BlockDevices => _blockDevices;
        private string GetBootDevices()
        {
            const int MAX_PCI_DEVICE_COUNT = 255;
            // Slot numbers are formatted as two hex digits, so 255 (ff) is the last one that fits;
            // 256 or more devices throws.
            if (BlockDevices.Count > MAX_PCI_DEVICE_COUNT)
                throw new ArgumentOutOfRangeException(
                    $"Cannot have more than {MAX_PCI_DEVICE_COUNT} block devices on the same bus");
            // For example, three devices give
            // "pci0000:00/0000:00:01.0,pci0000:00/0000:00:02.0,pci0000:00/0000:00:03.0"; numbering
            // starts at slot 1.
            return string.Join(
                ",",
                Enumerable.Range(1, BlockDevices.Count)
                          .Select(
                              index =>
                                  $"pci0000:00/0000:00:{index:x2}.0"));
        }
        private string GetPartitionMap()
        {
            List<string> partitions = new List<string>();
            string currBlockDeviceName = "vda";
            // The name advances for every device, named or not. For example, devices [unnamed,
            // "system", "vendor"] give "vdb,system;vdc,vendor".
            foreach (var blockDevice in BlockDevices)
            {
                if (blockDevice.IsNamedPartition)
                {
                    partitions.Add($"{currBlockDeviceName},{blockDevice.PartitionName!}");
                }
                currBlockDeviceName = IncrementBlockDeviceName(currBlockDeviceName);
            }
            return string.Join(";", partitions);
        }
        private static string IncrementBlockDeviceName(
            string blockDeviceName)
        {
            // Assumes a two-character "vd" prefix and increments only the suffix.
            string blockDeviceSuffix =
                blockDeviceName.Substring(2, blockDeviceName.Length - 2);
            return "vd" + IncrementAlphabetical(blockDeviceSuffix);
        }
        /// <summary>
        /// Works like a base-26 counter from the right: "a" becomes "b", "z" becomes "aa", "az"
        /// becomes "ba", and empty becomes "a".
        /// </summary>
        private static string IncrementAlphabetical(string s)
        {
            if (s.Length == 0)
            {
                return "a";
            }
            var lastLetter = s[s.Length - 1];
            var sPrefix = s.Substring(0, s.Length - 1);
            if (lastLetter >= 'z')
            {
                return IncrementAlphabetical(sPrefix) + "a";
            }
            return sPrefix + Convert.ToChar((UInt16)lastLetter + 1);
        }
        public void Dispose()
        {
            // GetAndSet makes only the first Dispose call dispose the disks, even if Dispose is
            // called repeatedly or concurrently.
            if (_disposedValue.GetAndSet(true))
            {
                return;
            }
            foreach (var blockDevice in BlockDevices)
            {
                blockDevice.Disk.Dispose();
            }
        }
    }
}
