using System;
using System.Runtime.InteropServices;

namespace Lordario.Protocal.Utils
{
    /// <summary>
    /// The vendor's DFU library, which writes a firmware image to a dongle. Every call returns 0
    /// for success; progress runs from 0 to 100.
    /// </summary>
    public static class HidDfu
    {
        private const string LibraryName = "HidDfu";

        [DllImport(LibraryName)]
        public static extern int hidDfuConnect(int vid, int pid, int endpoint, int usagePage);

        [DllImport(LibraryName)]
        public static extern int hidDfuUpgradeFileByte(IntPtr fileData, int length);

        [DllImport(LibraryName)]
        public static extern byte hidDfuGetProgress();

        [DllImport(LibraryName)]
        public static extern int hidDfuGetResult();

        [DllImport(LibraryName)]
        public static extern int hidDfuStop(int timeoutMs);

        [DllImport(LibraryName)]
        public static extern int hidDfuDisconnect();
    }
}
