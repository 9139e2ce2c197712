using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Platinum
{
    /// <summary>
    /// A NUL-terminated UTF-8 copy of a string in native memory, freed by Dispose.
    /// </summary>
    public class EvtaroNativeString : IDisposable
    {
        public EvtaroNativeString(string value)
        {
            var bytes = Encoding.UTF8.GetBytes(value);
            NativePointer = Marshal.AllocHGlobal(bytes.Length + 1);
            Marshal.Copy(bytes, 0, NativePointer, bytes.Length);
            Marshal.WriteByte(NativePointer, bytes.Length, 0);
        }

        public IntPtr NativePointer { get; private set; }

        public void Dispose()
        {
            Marshal.FreeHGlobal(NativePointer);
            NativePointer = IntPtr.Zero;
        }
    }
}
