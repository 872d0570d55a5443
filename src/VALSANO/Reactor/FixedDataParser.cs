/*
 * Builds a T from raw memory, either from a byte array at an offset or from the four bytes of a
 * uint. The source is pinned so the garbage collector cannot move it while Marshal copies the
 * bytes into a new T, and the pin is then released.
 */
using System;
using System.Runtime.InteropServices;

namespace VALSANO.Reactor
{
    internal class FixedDataParser
    {
        public static T ParseFromBytes<T>(byte[] inputdata, int offset)
        {
            GCHandle byteHandle = GCHandle.Alloc(inputdata, GCHandleType.Pinned);
            long addr = byteHandle.AddrOfPinnedObject().ToInt64();
            addr += offset;
            T result = (T)Marshal.PtrToStructure(new IntPtr(addr), typeof(T));
            // The handle is freed only after the copy, because the address stays valid only while
            // the array is pinned.
            byteHandle.Free();
            return result;
        }

        public static T ParseFromUInt<T>(uint inputData)
        {
            // Pinning the uint boxes it, so the four bytes of that box are what get read as T.
            GCHandle byteHandle = GCHandle.Alloc(inputData, GCHandleType.Pinned);
            long addr = (byteHandle.AddrOfPinnedObject().ToInt64());
            
            T result = (T)Marshal.PtrToStructure(new IntPtr(addr), typeof(T));
            byteHandle.Free();
            return result;
        }
    }
}
