using System;
using System.Runtime.InteropServices;

namespace CommonHelpers
{
    public static class Kernel32
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr LoadLibrary(string lpLibFileName);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool FreeLibrary(IntPtr hLibModule);

        /// <summary>
        /// True when the named native library loads; it is released again right away.
        /// </summary>
        public static bool TestLibraryLoads(string name)
        {
            IntPtr module = LoadLibrary(name);
            if (module == IntPtr.Zero)
            {
                return false;
            }

            FreeLibrary(module);
            return true;
        }
    }
}
