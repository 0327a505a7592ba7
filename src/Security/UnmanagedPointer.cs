using System;
using System.Runtime.InteropServices;

namespace WelroLia.NamedPipe.Security
{
    internal enum AllocMethod
    {
        HGlobal
    }


    /// <summary>
    /// Owns a block of unmanaged memory and frees it on Dispose, the way it was allocated.
    /// </summary>
    internal sealed class UnmanagedPointer : IDisposable
    {
        private IntPtr pointer;
        private AllocMethod method;

        public UnmanagedPointer(IntPtr pointer, AllocMethod method)
        {
            this.pointer = pointer;
            this.method = method;
        }

        public static explicit operator IntPtr(UnmanagedPointer unmanagedPointer)
        {
            return unmanagedPointer.pointer;
        }

        public void Dispose()
        {
            if (pointer != IntPtr.Zero && method == AllocMethod.HGlobal)
            {
                Marshal.FreeHGlobal(pointer);
            }

            pointer = IntPtr.Zero;
        }
    }
}
