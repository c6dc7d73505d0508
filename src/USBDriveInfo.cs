/*
 * Lists USB-attached disks through WMI and wraps each usable one in a USBDriveInfo. GetUSBDevices
 * queries Win32_DiskDrive, follows each drive's partitions to their logical disks to collect the
 * letter, label and serial, and keeps only drives that have a caption, a letter, a serial and a
 * nonzero size. Equals treats two entries as the same device when either the serial or the PNP
 * device ID matches.
 */
using System;
using System.Collections.Generic;
using System.Management;

namespace ESPU
{
    public class USBDriveInfo
    {
        public Dictionary<string, string> Win32_DiskDrive_props = new Dictionary<string, string>();
        public Dictionary<string, string> Win32_DiskPartition_props = new Dictionary<string, string>();
        public Dictionary<string, string> Win32_LogicalDisk_Props = new Dictionary<string, string>();
        /// <summary>
        /// The searcher is created on the first call and reused by later calls, and its query keeps
        /// only disks whose InterfaceType is USB.
        /// </summary>
        private static ManagementObjectSearcher DiskDriveSearcher;

        public string DeviceName { get; private set; }
        public string VolumeLetter { get; private set; }
        public string VolumeLabel { get; private set; }
        public string VolumeSerialNumber { get; private set; }
        public string PNPDeviceID { get; private set; }
        public UInt64 Capacity { get; private set; }

        public USBDriveInfo(string _DeviceName, string _VolumeLetter, string _VolumeLabel, string _VolumeSerialNumber, string _PNPDeviceID, UInt64 _Capacity)
        {
            DeviceName = _DeviceName;
            VolumeLabel = _VolumeLabel;
            VolumeLetter = _VolumeLetter;
            Capacity = _Capacity;
            VolumeSerialNumber = _VolumeSerialNumber;
            PNPDeviceID = _PNPDeviceID;
        }

        public string DisplayName
        {
            get
            {
                // Capacity is in bytes and is divided by 1024 twice with integer division, so
                // 16,008,609,792 bytes shows as 15267Mb; the letter "E:" becomes "E:\".
                return $"{DeviceName} ({VolumeLabel}) ({Capacity/1024/1024}Mb) ({VolumeLetter}\\)";
            }
        }

        public static List<USBDriveInfo> GetUSBDevices()
        {
            List<USBDriveInfo> USBDeviceList = new List<USBDriveInfo>();

            if (DiskDriveSearcher == null)
                DiskDriveSearcher = new ManagementObjectSearcher("Select * From Win32_DiskDrive WHERE InterfaceType='USB'");

            ManagementObjectCollection queryCollection1 = DiskDriveSearcher.Get();

            foreach (ManagementObject mo in queryCollection1)
            {
                // Any exception for one drive, such as unboxing a null Size, is caught and skips
                // just that drive while the loop goes on.
                try
                {
                    string DeviceName = "";
                    string VolumeLetter = "";
                    string VolumeLabel = "";
                    string VolumeSerialNumber = "";
                    string PNPDeviceID = "";

                    UInt64 Capacity;

                    PNPDeviceID = (string)mo["PNPDeviceID"];

                    ManagementObjectCollection partitions = mo.GetRelated("Win32_DiskPartition");
                    // Each logical disk overwrites the label, letter and serial, so the last one
                    // visited wins; a disk with no logical disk keeps empty strings and fails the
                    // check below.
                    foreach (ManagementObject partition in partitions)
                    {
                        ManagementObjectCollection logicalDrives = partition.GetRelated("Win32_LogicalDisk");
                        foreach (ManagementObject logicalDrive in logicalDrives)
                        {
                            VolumeLabel = logicalDrive["VolumeName"] as string;
                            VolumeLetter = logicalDrive["Name"] as string;
                            VolumeSerialNumber = logicalDrive["VolumeSerialNumber"] as string;
                        }
                        logicalDrives.Dispose();
                    }
                    partitions.Dispose();

                    DeviceName = (string)mo["Caption"];
                    Capacity = (UInt64)mo["Size"];
                    UInt32 Index = (UInt32)mo["Index"];

                    if (!string.IsNullOrEmpty(DeviceName) && !string.IsNullOrEmpty(VolumeLetter) && !string.IsNullOrEmpty(VolumeSerialNumber) && Capacity != 0)
                    {
                        USBDriveInfo di = new USBDriveInfo(DeviceName, VolumeLetter, VolumeLabel, VolumeSerialNumber, PNPDeviceID, Capacity);
                        USBDeviceList.Add(di);
                    }
                }
                catch (Exception ex)
                {

                }
            }
            queryCollection1.Dispose();

            return USBDeviceList;
        }

        public override bool Equals(object obj)
        {
            USBDriveInfo di = obj as USBDriveInfo;
            if (di == null)//если это не di ни какой наследуемый от di тип
                return false;
            // Either match is enough, so entries with different serials but the same PNPDeviceID
            // are equal.
            return (di.VolumeSerialNumber == this.VolumeSerialNumber) || (di.PNPDeviceID == this.PNPDeviceID);
        }

        public override string ToString()
        {
            // Controls that show the object without a template display this text.
            return DisplayName;
        }


    }

}
