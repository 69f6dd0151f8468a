/*
 * Declares P/Invoke entry points into the native WinIo.dll for direct port I/O. They initialise
 * and shut down the library, and write or read a value of a given size at a 16-bit port address.
 * GetPortVal writes through a raw pointer, so callers need an unsafe context.
 */
using System;
using System.Runtime.InteropServices;

namespace Peldevia.Driver
{
    public class Pio
    {
        #region External methods
        [DllImport("WinIo.dll", ExactSpelling = true, SetLastError = true)]
        public static extern bool InitializeWinIo();
        [DllImport("WinIo.dll", ExactSpelling = true, SetLastError = true)]
        public static extern void ShutdownWinIo();
        [DllImport("WinIo.dll", ExactSpelling = true, SetLastError = true)]
        public static extern bool SetPortVal(UInt16 PortAddr, UInt32 PortVal, Byte Size);
        [DllImport("WinIo.dll", ExactSpelling = true, SetLastError = true)]
        public static unsafe extern bool GetPortVal(UInt16 PortAddr, UInt32* pPortVal, Byte Size);


        #endregion
    }
}
