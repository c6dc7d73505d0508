using System;
using System.Runtime.InteropServices;

namespace ESPU
{
    /// <summary>
    /// Registers a window for Windows' USB device notifications, so it receives WM_DEVICECHANGE
    /// when a USB device is plugged in or removed.
    /// </summary>
    public static class UsbNotification
    {
        public const int WmDevicechange = 0x0219;
        public const int DbtDevicearrival = 0x8000;
        public const int DbtDeviceremovecomplete = 0x8004;

        private const int DbtDevtypDeviceinterface = 5;
        private static readonly Guid GuidDevinterfaceUsbDevice = new Guid("A5DCBF10-6530-11D2-901F-00C04FB951ED");

        [StructLayout(LayoutKind.Sequential)]
        private struct DevBroadcastDeviceinterface
        {
            public int Size;
            public int DeviceType;
            public int Reserved;
            public Guid ClassGuid;
            public short Name;
        }

        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr RegisterDeviceNotification(IntPtr recipient, IntPtr notificationFilter, int flags);

        public static void RegisterUsbDeviceNotification(IntPtr windowHandle)
        {
            DevBroadcastDeviceinterface filter = new DevBroadcastDeviceinterface
            {
                DeviceType = DbtDevtypDeviceinterface,
                ClassGuid = GuidDevinterfaceUsbDevice
            };
            filter.Size = Marshal.SizeOf(filter);
            IntPtr buffer = Marshal.AllocHGlobal(filter.Size);
            try
            {
                Marshal.StructureToPtr(filter, buffer, false);
                // Flags 0: the recipient is a window handle. Windows copies the filter, so the
                // buffer is freed at once.
                RegisterDeviceNotification(windowHandle, buffer, 0);
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }
    }
}
