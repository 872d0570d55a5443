/*
 * Copies a struct's marshaled bytes into a byte array at an offset and returns the number of bytes
 * written. It returns -1 and writes nothing when the struct would end past spaceAvailable or when
 * spaceAvailable is larger than the array.
 */
using System;
using System.Runtime.InteropServices;

namespace VALSANO.Reactor
{
    internal class FixedDataWriter
    {
        public static int WriteData<T>(byte[] output, int spaceAvailable, int offset, T data) where T : struct
        {
            int sizeOfT = Marshal.SizeOf(data.GetType());
            // If the offset + size of T extends past the output buffer or spaceAvailable it is invalid
            if (offset + sizeOfT > spaceAvailable || spaceAvailable > output.Length)
            {
                // Example: a 16-byte array with spaceAvailable 16, offset 12 and an 8-byte struct
                // gives 12 + 8 = 20 > 16, so -1 comes back.
                sizeOfT = -1;
            }
            else
            {

                GCHandle byteHandle = GCHandle.Alloc(output, GCHandleType.Pinned);
                IntPtr ptr = byteHandle.AddrOfPinnedObject();
                IntPtr destination = new IntPtr(ptr.ToInt64() + offset);
                // Passing false tells Marshal not to free anything already at the destination
                // before it writes.
                Marshal.StructureToPtr(data, destination, false);
                byteHandle.Free();
            }
            return sizeOfT;
        }
    }
}
