// Replacement for ILNumerics, the numerics library that no package registry serves here. It holds
// only the members that ExportToMAT5UsingILNumerics calls. ILMatFile.Write writes a Level 5
// MAT-file: the 128-byte header, then one miMATRIX element per array in the order added, an n x 1
// uint32 or double matrix under its name.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace ILNumerics
{
    public class ILArray<T> where T : unmanaged
    {
        internal readonly T[] Values;

        internal ILArray(T[] values)
        {
            Values = values;
        }
    }

    public static class ILMath
    {
        public static ILArray<T> array<T>(T[] values) where T : unmanaged
        {
            return new ILArray<T>(values);
        }
    }

    public class ILMatFile : IDisposable
    {
        const int miINT8 = 1, miINT32 = 5, miUINT32 = 6, miDOUBLE = 9, miMATRIX = 14;
        const int mxDOUBLE_CLASS = 6, mxUINT32_CLASS = 13;

        readonly List<(string name, int mxClass, int miType, int count, byte[] data)> arrays =
            new List<(string, int, int, int, byte[])>();

        public void AddArray<T>(ILArray<T> array, string name) where T : unmanaged
        {
            // Any element type other than uint is written here under the double class and type, so
            // a float array's 4-byte values would sit under a double tag; ILNumerics writes a
            // float array as a single-precision matrix.
            var isUInt = typeof(T) == typeof(uint);
            arrays.Add((name, isUInt ? mxUINT32_CLASS : mxDOUBLE_CLASS, isUInt ? miUINT32 : miDOUBLE,
                array.Values.Length, MemoryMarshal.AsBytes(array.Values.AsSpan()).ToArray()));
        }

        public void Write(Stream stream)
        {
            var w = new BinaryWriter(stream, Encoding.ASCII, true);
            w.Write(Encoding.ASCII.GetBytes("MATLAB 5.0 MAT-file".PadRight(116)));
            w.Write(new byte[8]);
            w.Write((short)0x0100);
            w.Write(Encoding.ASCII.GetBytes("IM"));
            foreach (var a in arrays)
            {
                var name = Encoding.ASCII.GetBytes(a.name);
                w.Write(miMATRIX);
                w.Write(16 + 16 + 8 + Padded(name.Length) + 8 + Padded(a.data.Length));
                w.Write(miUINT32);
                w.Write(8);
                w.Write(a.mxClass);
                w.Write(0);
                w.Write(miINT32);
                w.Write(8);
                w.Write(a.count);
                w.Write(1);
                WriteElement(w, miINT8, name);
                WriteElement(w, a.miType, a.data);
            }
            w.Flush();
        }

        public void Dispose()
        {
        }

        static int Padded(int length)
        {
            return (length + 7) / 8 * 8;
        }

        static void WriteElement(BinaryWriter w, int type, byte[] data)
        {
            w.Write(type);
            w.Write(data.Length);
            w.Write(data);
            w.Write(new byte[Padded(data.Length) - data.Length]);
        }
    }
}
