/*
 * Drives a USB device through its kernel driver: it opens the device path with CreateFile and
 * issues DeviceIoControl requests. The IOCTL codes follow the Windows CTL_CODE layout, and the
 * packed structs describe the input buffers for vendor requests, string descriptors and bulk
 * pipes. Every call shares the single handle field, so Open must succeed before the I2C, download,
 * pipe or bulk methods are used. Init opens the device, optionally downloads firmware, then waits
 * and reopens until the device can be opened again.
 */
using System;
using System.Runtime.InteropServices;
using System.IO.Ports;
using Microsoft.VisualBasic.Devices;

namespace Peldevia.Driver
{
    public class UsbEz
    {
        #region Import Windows API

        private const uint NULL = 0x00000000;
        private const uint GENERIC_READ = 0x80000000;
        private const uint GENERIC_WRITE = 0x40000000;
        private const uint FILE_SHARE_WRITE = 0x00000002;
        private const uint OPEN_EXISTING = 3;

        /// <summary>
        /// The handle is an int, matching what CreateFile returns here. A failed open comes back as
        /// -1, and the code treats any negative value as not open.
        /// </summary>
        [DllImport("kernel32", SetLastError = true)]
        private static extern bool CloseHandle(int hObject);

        [DllImport("kernel32", SetLastError = true)]
        private static extern int CreateFile(
           string filename,
           uint desiredAccess,
           uint shareMode,
           uint attributes,
           uint creationDisposition,
           uint flagsAndAttributes,
           uint templateFile);

        private const uint FILE_DEVICE_UNKNOWN = 0x00000022;
        private const uint METHOD_BUFFERED = 0;
        private const uint METHOD_IN_DIRECT = 1;
        private const uint METHOD_OUT_DIRECT = 2;
        private const uint FILE_ANY_ACCESS = 0;
        private const uint Ezusb_IOCTL_INDEX = 0x00000800;

        /// <summary>
        /// These overloads of one kernel32 function differ only in how the buffers are marshalled:
        /// structs by reference, byte arrays, or a zero passed as a null pointer.
        /// </summary>
        [DllImport("kernel32", SetLastError = true)]
        private static extern bool DeviceIoControl(
            int hDevice,
            uint dwIoControlCode,
            IntPtr lpInBuffer,
            int nInBufferSize,
            IntPtr lpOutBuffer,
            int nOutBufferSize,
            ref int lpBytesReturned,
            uint lpOverlapped);

        [DllImport("kernel32", SetLastError = true)]
        private static extern bool DeviceIoControl(
            int hDevice,
            uint dwIoControlCode,
            ref VENDOR_REQUEST_IN lpInBuffer,
            int nInBufferSize,
            uint lpOutBuffer,
            int nOutBufferSize,
            ref int lpBytesReturned,
            uint lpOverlapped);

        [DllImport("kernel32", SetLastError = true)]
        private static extern bool DeviceIoControl(
            int hDevice,
            uint dwIoControlCode,
            ref GET_STRING_DESCRIPTOR_IN lpInBuffer,
            int nInBufferSize,
            Byte[] lpOutBuffer,
            int nOutBufferSize,
            ref int lpBytesReturned,
            uint lpOverlapped);

        [DllImport("kernel32", SetLastError = true)]
        private static extern bool DeviceIoControl(
            int hDevice,
            uint dwIoControlCode,
            ref VENDOR_REQUEST_IN lpInBuffer,
            int nInBufferSize,
            Byte[] lpOutBuffer,
            int nOutBufferSize,
            ref int lpBytesReturned,
            uint lpOverlapped);

        [DllImport("kernel32", SetLastError = true)]
        private static extern bool DeviceIoControl(
            int hDevice,
            uint dwIoControlCode,
            Byte[] lpInBuffer,
            int nInBufferSize,
            uint lpOutBuffer,
            int nOutBufferSize,
            ref int lpBytesReturned,
            uint lpOverlapped);

        [DllImport("kernel32", SetLastError = true)]
        private static extern bool DeviceIoControl(
            int hDevice,
            uint dwIoControlCode,
            ref int lpInBuffer,
            int nInBufferSize,
            uint lpOutBuffer,
            int nOutBufferSize,
            ref int lpBytesReturned,
            uint lpOverlapped);

        [DllImport("kernel32", SetLastError = true)]
        private static extern bool DeviceIoControl(
            int hDevice,
            uint dwIoControlCode,
            ref BULK_TRANSFER_CONTROL lpInBuffer,
            int nInBufferSize,
            Byte[] lpOutBuffer,
            int nOutBufferSize,
            ref int lpBytesReturned,
            uint lpOverlapped);
        #endregion

        #region USBEZ Control Code
        /// <summary>
        /// In the CTL_CODE layout, the device type shifts left 16 bits, the access left 14, and the
        /// function left 2, with the method in the low bits. Here (0x22 &lt;&lt; 16) | ((0x800 + 5)
        /// &lt;&lt; 2) | 0 = 0x220000 | 0x2014 = 0x222014.
        /// </summary>
        private const uint IOCTL_Ezusb_VENDOR_REQUEST =
  (FILE_DEVICE_UNKNOWN * 65536) | (FILE_ANY_ACCESS * 16384) |
    ((Ezusb_IOCTL_INDEX + 5) * 4) | METHOD_BUFFERED;

        private const uint IOCTL_Ezusb_GET_STRING_DESCRIPTOR =
  (FILE_DEVICE_UNKNOWN * 65536) | (FILE_ANY_ACCESS * 16384) |
    ((Ezusb_IOCTL_INDEX + 17) * 4) | METHOD_BUFFERED;

        private const uint IOCTL_Ezusb_ANCHOR_DOWNLOAD =
  (FILE_DEVICE_UNKNOWN * 65536) | (FILE_ANY_ACCESS * 16384) |
    ((Ezusb_IOCTL_INDEX + 7) * 4) | METHOD_BUFFERED;

        /// <summary>
        /// With the direct methods, the driver maps the caller's second buffer instead of copying
        /// it. The bulk read uses OUT_DIRECT because its data flows back into that buffer.
        /// </summary>
        private const uint IOCTL_Ezusb_RESETPIPE =
  (FILE_DEVICE_UNKNOWN * 65536) | (FILE_ANY_ACCESS * 16384) |
    ((Ezusb_IOCTL_INDEX + 13) * 4) | METHOD_IN_DIRECT;

        private const uint IOCTL_EZUSB_BULK_WRITE =
  (FILE_DEVICE_UNKNOWN * 65536) | (FILE_ANY_ACCESS * 16384) |
    ((Ezusb_IOCTL_INDEX + 20) * 4) | METHOD_IN_DIRECT;

        private const uint IOCTL_EZUSB_BULK_READ =
  (FILE_DEVICE_UNKNOWN * 65536) | (FILE_ANY_ACCESS * 16384) |
    ((Ezusb_IOCTL_INDEX + 19) * 4) | METHOD_OUT_DIRECT;
        #endregion

        #region USBEZ Device Property
        /// <summary>
        /// Pack = 2 puts the UInt16 fields on even offsets: bRequest, one pad byte, three words,
        /// then two bytes, for 10 bytes in total. Marshal.SizeOf reports those 10 bytes as the
        /// input length.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 2)]
        public struct VENDOR_REQUEST_IN
        {
            public Byte bRequest;
            public UInt16 wValue;
            public UInt16 wIndex;
            public UInt16 wLength;
            public Byte direction;  // 0 : write, 1 : read
            public Byte bData;
        }

        /// <summary>
        /// With Pack = 2, Index is followed by one pad byte before LanguageId, so the struct is 4
        /// bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 2)]
        public struct GET_STRING_DESCRIPTOR_IN
        {
            public Byte Index;
            public UInt16 LanguageId;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 2)]
        public struct BULK_TRANSFER_CONTROL
        {
            public uint pipeNum;
        }

        #endregion

        /// <summary>
        /// Lazily created shared instance. The constructor is public, so other instances with their
        /// own handles can also exist.
        /// </summary>
        private static UsbEz m_oInstance;
        public static UsbEz Instance
        {
            get
            {
                if (m_oInstance == null)
                    m_oInstance = new UsbEz();
                return m_oInstance;
            }
        }

        /// <summary>
        /// -1 means no device is open; Open, Close and the finalizer test the handle with &gt;= 0.
        /// </summary>
        int handle;
        public UsbEz()
        {
            handle = -1;
        }

        ~UsbEz()
        {
            if (handle >= 0)
                Close();
        }

        public bool Open()
        {
            // Returns false when a handle is already open instead of reopening, so Init's retry
            // loop depends on Close having reset it.
            if (handle >= 0)
                return false;

            string filename = @"\\.\ezusb-0";

            // Opens the fixed device path for write access only. The IOCTLs here are built with
            // FILE_ANY_ACCESS, so they need no read access.
            handle = CreateFile(filename, GENERIC_WRITE,
                  FILE_SHARE_WRITE, 0, OPEN_EXISTING, 0, 0);
            if (handle < 0)
                return false;
            return true;
        }

        public bool Close()
        {
            // Closes and resets without checking the handle, so calling it when nothing is open
            // passes -1 to CloseHandle and returns that result.
            bool bSuccess = CloseHandle(handle);
            handle = -1;
            return (bSuccess);
        }

        public bool I2CWrite(byte Address, byte OutData)
        {
            int bytesReturned = 0;
            VENDOR_REQUEST_IN inBuffer;

            inBuffer.bRequest = 0xd0;
            // The address goes in the high byte of wValue and the data in the low byte: address
            // 0x50 with data 0x12 gives 0x5012.
            inBuffer.wValue = (UInt16)(((Address << 8) & 0xFF00) | (OutData & 0x00FF));
            inBuffer.wIndex = 0;
            inBuffer.wLength = 0;
            inBuffer.bData = 0;
            inBuffer.direction = 0;

            return DeviceIoControl(handle,
               IOCTL_Ezusb_VENDOR_REQUEST,
               ref inBuffer,
               Marshal.SizeOf(inBuffer),
               0, 0, ref bytesReturned, 0);
        }


        /// <summary>
        /// Sends the same one-byte vendor read as I2CRead but ignores the result. On failure it
        /// returns the zero the new array started with.
        /// </summary>
        public byte Run(byte Address)
        {
            int bytesReturned = 0;
            byte[] bRet = new byte[1];

            VENDOR_REQUEST_IN inBuffer;

            inBuffer.bRequest = 0xd1;
            inBuffer.wValue = (UInt16)(Address & 0x00FF);
            inBuffer.wIndex = 0;
            inBuffer.wLength = 1;
            inBuffer.bData = 0;
            inBuffer.direction = 1;

            DeviceIoControl(handle,
               IOCTL_Ezusb_VENDOR_REQUEST,
               ref inBuffer,
               Marshal.SizeOf(inBuffer),
               bRet, 1, ref bytesReturned, 0);

            return bRet[0];

        }

        public byte I2CRead(Int32 Address)
        {
            int bytesReturned = 0;
            // The output buffer is 130 bytes although wLength asks for one byte, and only the
            // first byte is returned.
            byte[] bRet = new byte[130];

            VENDOR_REQUEST_IN inBuffer;

            inBuffer.bRequest = 0xd1;
            // Only the low 8 bits of Address are sent, so 0x1A5 reads address 0xA5.
            inBuffer.wValue = (UInt16)(Address & 0x00FF);
            inBuffer.wIndex = 0;
            inBuffer.wLength = 1;
            inBuffer.bData = 0;
            inBuffer.direction = 1;

            bool bSuccess = DeviceIoControl(handle,
               IOCTL_Ezusb_VENDOR_REQUEST,
               ref inBuffer,
               Marshal.SizeOf(inBuffer), bRet, 130, ref bytesReturned, 0);

            // A failed request returns 0.
            if (!bSuccess)
                return (0);
            return (bRet[0]);
        }

        /// <summary>
        /// len is passed as the input length, so it must not exceed image.Length.
        /// </summary>
        public bool Download(byte[] image, int len)
        {
            int bytesReturned = 0;

            return DeviceIoControl(handle,
               IOCTL_Ezusb_ANCHOR_DOWNLOAD,
               image, len, 0, 0, ref bytesReturned, 0);
        }

        public bool Resetpipe(int pipe)
        {
            int bytesReturned = 0;

            // The pipe number is passed by reference as a 4-byte int, which forms the whole input
            // buffer.
            return DeviceIoControl(handle,
               IOCTL_Ezusb_RESETPIPE,
               ref pipe, Marshal.SizeOf(pipe),
               0, 0, ref bytesReturned, 0);
        }

        public bool BulkWrite(int pipe, byte[] buf, int len)
        {
            int bytesReturned = 0;

            BULK_TRANSFER_CONTROL inBuffer;
            inBuffer.pipeNum = (uint)pipe;

            // With IN_DIRECT, the data to send goes in the second buffer slot; the struct only
            // names the pipe.
            return DeviceIoControl(handle,
               IOCTL_EZUSB_BULK_WRITE,
               ref inBuffer,
               Marshal.SizeOf(inBuffer),
               buf,
               len,
               ref bytesReturned,
               0);
        }

        public bool BulkRead(int pipe, byte[] buf, int len)
        {
            int bytesReturned = 0;

            BULK_TRANSFER_CONTROL inBuffer;
            inBuffer.pipeNum = (uint)pipe;

            // The driver fills buf with up to len bytes. The count it returns in bytesReturned is
            // not passed back to the caller.
            return DeviceIoControl(handle,
              IOCTL_EZUSB_BULK_READ,
              ref inBuffer,
              Marshal.SizeOf(inBuffer),
              buf,
              len,
              ref bytesReturned,
              0);
        }

        public bool Init(byte[] fw, string str1, string str2)
        {
            if (!Open()) return false;
            // Firmware is downloaded only when either string is non-empty; the strings are not
            // used otherwise. At most 4096 bytes are sent, so a 6000-byte image is cut to 4096.
            if (str1 != "" || str2 != "")
            {
                bool bSuccess = Download(fw, Math.Min(fw.Length, 4096));
                // The handle is closed after the download. Open is then retried every two seconds,
                // with no limit, until the device can be opened again.
                Close();
                if (!bSuccess) return false;
                do
                {
                    Wait2Sec();
                } while (!Open());
            }
            return true;
        }

        public void Wait2Sec()
        {
            // Busy-waits on the clock for two seconds, so the calling thread keeps running instead
            // of sleeping.
            DateTime last = DateTime.Now;
            do
            {
            } while (DateTime.Now < last.AddSeconds(2));
        }
    }
}
