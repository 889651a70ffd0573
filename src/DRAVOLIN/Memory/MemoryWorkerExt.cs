/*
 * Converts a Unity Vector3 to twelve raw bytes in a worker's Buffer and back, starting at the
 * worker's Seek position and moving Seek forward with SetSeek. Both directions go through one
 * shared static overlay struct whose byte fields occupy the same memory as the vector. The bytes
 * are therefore the floats' in-memory form, in the host's byte order. Writing a vector and then
 * reading from the same start position returns the same vector.
 */
using System;
using System.Runtime.InteropServices;
using UnityEngine;

namespace DRAVOLIN.Memory
{
    public static class MemoryWorkerExt
    {
        public static void WriteVec3(this MemoryWorker worker, Vector3 vec3)
        {
            // Assigning the vector first lets the twelve byte fields expose x, y and z at offsets
            // 0, 4 and 8. With Seek at 20, for example, the bytes land at 20 through 31 and Seek
            // ends at 32.
            uniVec3.value = vec3;
            int index = worker.Seek;
            worker.Buffer[index++] = uniVec3.x0;
            worker.Buffer[index++] = uniVec3.x1;
            worker.Buffer[index++] = uniVec3.x2;
            worker.Buffer[index++] = uniVec3.x3;
            worker.Buffer[index++] = uniVec3.y0;
            worker.Buffer[index++] = uniVec3.y1;
            worker.Buffer[index++] = uniVec3.y2;
            worker.Buffer[index++] = uniVec3.y3;
            worker.Buffer[index++] = uniVec3.z0;
            worker.Buffer[index++] = uniVec3.z1;
            worker.Buffer[index++] = uniVec3.z2;
            worker.Buffer[index++] = uniVec3.z3;
            worker.SetSeek(index);
        }

        /// <summary>
        /// Must match WriteVec3 exactly in byte order and in its advance of twelve; otherwise every
        /// later read in the buffer is misaligned.
        /// </summary>
        public static Vector3 ReadVec3(this MemoryWorker worker)
        {
            int index = worker.Seek;
            uniVec3.x0 = worker.Buffer[index++];
            uniVec3.x1 = worker.Buffer[index++];
            uniVec3.x2 = worker.Buffer[index++];
            uniVec3.x3 = worker.Buffer[index++];
            uniVec3.y0 = worker.Buffer[index++];
            uniVec3.y1 = worker.Buffer[index++];
            uniVec3.y2 = worker.Buffer[index++];
            uniVec3.y3 = worker.Buffer[index++];
            uniVec3.z0 = worker.Buffer[index++];
            uniVec3.z1 = worker.Buffer[index++];
            uniVec3.z2 = worker.Buffer[index++];
            uniVec3.z3 = worker.Buffer[index++];
            // Seek moves only after all twelve bytes have been copied into the overlay.
            worker.SetSeek(index);
            return uniVec3.value;
        }


        private static UNI_Vector2 uniVec2 = new UNI_Vector2();
        /// <summary>
        /// All calls share this scratch value, and each call overwrites it before using it.
        /// </summary>
        private static UNI_Vector3 uniVec3 = new UNI_Vector3();
    }
    /// <summary>
    /// The eight byte fields cover the same memory as value, so each float spans four of them.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    struct UNI_Vector2
    {
        [FieldOffset(0)] public byte x0;
        [FieldOffset(1)] public byte x1;
        [FieldOffset(2)] public byte x2;
        [FieldOffset(3)] public byte x3;
        [FieldOffset(4)] public byte y0;
        [FieldOffset(5)] public byte y1;
        [FieldOffset(6)] public byte y2;
        [FieldOffset(7)] public byte y3;
        [FieldOffset(0)] public Vector2 value;

        /// <summary>
        /// A struct constructor must definitely assign every field, so all of them are set here.
        /// The writes overlap, so the result is all zeros.
        /// </summary>
        public UNI_Vector2()
        {
            value = Vector2.zero;
            x0 = x1 = x2 = x3 = 0;
            y0 = y1 = y2 = y3 = 0;
        }
    }
    /// <summary>
    /// Same overlay as the two-component version, extended with z at offsets 8 to 11.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    struct UNI_Vector3
    {
        [FieldOffset(0)] public byte x0;
        [FieldOffset(1)] public byte x1;
        [FieldOffset(2)] public byte x2;
        [FieldOffset(3)] public byte x3;
        [FieldOffset(4)] public byte y0;
        [FieldOffset(5)] public byte y1;
        [FieldOffset(6)] public byte y2;
        [FieldOffset(7)] public byte y3;
        [FieldOffset(8)] public byte z0;
        [FieldOffset(9)] public byte z1;
        [FieldOffset(10)] public byte z2;
        [FieldOffset(11)] public byte z3;
        [FieldOffset(0)] public Vector3 value;

        public UNI_Vector3()
        {
            value = Vector3.zero;
            x0 = x1 = x2 = x3 = 0;
            y0 = y1 = y2 = y3 = 0;
            z0 = z1 = z2 = z3 = 0;
        }
    }
}
