// Stand-in for SLUSBXpressDLL, the Silicon Labs USBXpress wrapper the real driver talks to the base
// through. The simulated base has no USB link: every call fails with SI_DEVICE_NOT_FOUND and moves no byte.
using System;

namespace DF.Trigno
{
    public static class SLUSBXpressDLL
    {
        public const int SI_DEVICE_NOT_FOUND = 0xFF;

        public static int Status;
        public static IntPtr hUSBDevice;

        public static int SI_Write(IntPtr device, ref byte buffer, int bytesToWrite, ref int bytesWritten, int overlapped)
        {
            bytesWritten = 0;
            return SI_DEVICE_NOT_FOUND;
        }

        public static int SI_Read(IntPtr device, ref byte buffer, int bytesToRead, ref int bytesReturned, int overlapped)
        {
            bytesReturned = 0;
            return SI_DEVICE_NOT_FOUND;
        }
    }
}
