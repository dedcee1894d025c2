/*
 * Defines sequential-layout structs that mirror the native low-level mouse hook data, so
 * marshalled native memory maps onto their fields in declaration order.
 */
using System;
using System.Runtime.InteropServices;


namespace TorviTro
{
    [StructLayout(LayoutKind.Sequential)]
        public struct POINT
        {
            public int x;
            public int y;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct MSLLHOOKSTRUCT
        {
            public POINT pt;
            public uint mouseData;
            public uint flags;
            public uint time;
            public IntPtr dwExtraInfo;
        }
}
