using System;
using System.Runtime.InteropServices;

namespace Common
{
    public static class ByteOperations
    {
        /// <summary>
        /// Reads the struct T laid out at the start of the bytes, as Marshal lays it out.
        /// </summary>
        public static T fromBytes<T>(byte[] bytes) where T : struct
        {
            if (bytes.Length < Marshal.SizeOf(typeof(T)))
                throw new ArgumentException($"{bytes.Length} bytes are too few for {typeof(T).Name}");

            GCHandle handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            try
            {
                return (T)Marshal.PtrToStructure(handle.AddrOfPinnedObject(), typeof(T));
            }
            finally
            {
                handle.Free();
            }
        }
    }
}
