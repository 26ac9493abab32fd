/*
 * Converts the packed message structs to bytes and back through unmanaged memory using Marshal.
 * Single structs and batches are copied through a temporary unmanaged buffer that is freed in a
 * finally block; decoding pins the byte array and reads a struct starting at a given offset.
 */
namespace Armada.Network
{
    using System;
    using System.Runtime.InteropServices;

    public class MsgUtils
    {
        public static byte[] StructureToByteArray(object obj)
        {
            int size = Marshal.SizeOf(obj);
            byte[] destination = new byte[size];
            IntPtr ptr = Marshal.AllocHGlobal(size);
            try
            {
                Marshal.StructureToPtr(obj, ptr, true);
                Marshal.Copy(ptr, destination, 0, size);
            }
            finally
            {
                Marshal.FreeHGlobal(ptr);
            }
            return destination;
        }

        /// <summary>
        /// Packs the longest prefix of messages whose total size fits within maxSize and returns
        /// how many were packed. It stops at the first message that does not fit instead of
        /// skipping it. With sizes 10, 20, 15 and maxSize 32: 10 fits, 30 fits, 45 does not, so it
        /// returns 2 with a 30-byte array. With the default maxSize of 0 nothing fits and an empty
        /// array comes back.
        /// </summary>
        public static int StructureListToByteArray(System.Collections.Generic.List<object> messages,out byte [] arr,int maxSize=0)
        {
            //First determine how many actual messages we can pack into buffer
            int numMessages = 0;
            int numBytes = 0;
            foreach (var o in messages)
            {
                int size = Marshal.SizeOf(o);
                if (numBytes + size > maxSize)
                {
                    break;
                }
                numBytes += Marshal.SizeOf(o);
                ++numMessages;
            }

            //allocate the array to exactly be the size we need
            arr = new byte[numBytes];
            if (numBytes > 0)
            {
                // One buffer of numBytes is reused: each message is marshaled to its start and
                // then copied out at arrayIndex, which works because every single message is at
                // most numBytes long.
                IntPtr ptr = Marshal.AllocHGlobal(numBytes);
                try
                {
                    int arrayIndex = 0;
                    bool incPtr = false;
                    for (int i = 0; i < numMessages; ++i)
                    {
                        object msg = messages [i];
                        int size = Marshal.SizeOf(msg);
                        // After the first message, true tells StructureToPtr to release what the
                        // previous message marshaled into the buffer before writing over it.
                        Marshal.StructureToPtr(msg, ptr, incPtr);
                        if (incPtr == false)
                            incPtr = true;
                        Marshal.Copy(ptr, arr, arrayIndex, size);
                        arrayIndex += size;
                    }
                }
                finally
                {
                    Marshal.FreeHGlobal(ptr);
                }
            }

            return numMessages;
        }
        
        public static T ByteArrayToStructure<T>(byte[] data,int offset)
        {
            object structObj = ByteArrayToStructure(data, typeof(T), offset);
            return (T)structObj;
        }

        public static object ByteArrayToStructure(byte[] data, Type structureType, int offset)
        {
            if (data == null) {
                throw new ArgumentNullException("data");
            }
            if (structureType == null) {
                throw new ArgumentNullException("structureType");
            }
            // Offset is a byte index into data, and at least the structure's full marshaled size
            // must remain after it.
            if (data.Length - offset < Marshal.SizeOf(structureType)) {
                throw new ArgumentException("Data is too small to hold entire structure");
            }
            object structure = null;
            // Pinning keeps the garbage collector from moving the array while its address is read.
            GCHandle handle = GCHandle.Alloc(data, GCHandleType.Pinned);
            IntPtr ptr = Marshal.UnsafeAddrOfPinnedArrayElement(data, offset);
            structure = Marshal.PtrToStructure(ptr, structureType);
            handle.Free();
            return structure;
        }
    } 
} 
