using System;
using System.Collections.Generic;
using DPUruNet.Constants;
using Xunit;

// The reader stand-in's fingers and the trace file are shared by all tests.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DPUruNet.Tests
{
    /// <summary>
    /// Builds image records and templates in the layouts that Fid.cs and Fmd.cs parse.
    /// </summary>
    internal static class Records
    {
        private static void Put(List<byte> bytes, long value, int size)
        {
            for (int i = size - 1; i >= 0; i--)
                bytes.Add((byte)(value >> (8 * i)));
        }

        private static void Set(List<byte> bytes, int offset, long value, int size)
        {
            for (int i = 0; i < size; i++)
                bytes[offset + i] = (byte)(value >> (8 * (size - 1 - i)));
        }

        /// <summary>An image record with one view per pixel array, all of one size.</summary>
        internal static byte[] Image(Formats.Fid format, int width, int height, int dpi, params byte[][] views)
        {
            bool ansi = format == Formats.Fid.ANSI;
            var b = new List<byte>();
            b.AddRange(new byte[] { (byte)'F', (byte)'I', (byte)'R', 0, (byte)'0', (byte)'1', (byte)'0', 0 });
            Put(b, 0, 6);
            if (ansi)
                Put(b, 0x0033FE00, 4);              // CBEFF id
            Put(b, 7, 2);                           // capture device id
            Put(b, 31, 2);                          // acquisition level
            Put(b, 1, 1);                           // finger count
            Put(b, 1, 1);                           // scale units: pixels per inch
            Put(b, dpi, 2); Put(b, dpi, 2);         // scan resolution
            Put(b, dpi, 2); Put(b, dpi, 2);         // image resolution
            Put(b, 8, 1);                           // bits per pixel
            Put(b, 0, 1);                           // compression
            Put(b, 0, 2);
            for (int v = 0; v < views.Length; v++)
            {
                Put(b, 14 + views[v].Length, 4);
                Put(b, 2, 1);                       // finger position
                Put(b, views.Length, 1);
                Put(b, v + 1, 1);
                Put(b, 80, 1);                      // quality
                Put(b, 0, 1);                       // impression type
                Put(b, width, 2);
                Put(b, height, 2);
                Put(b, 0, 1);
                b.AddRange(views[v]);
            }
            Set(b, 8, b.Count, 6);
            return b.ToArray();
        }

        /// <summary>A template with one view per minutia list; a minutia is {type, x, y, angle}.</summary>
        internal static byte[] Template(Formats.Fmd format, int width, int height, params (int finger, int[][] minutiae)[] views)
        {
            bool ansi = format == Formats.Fmd.ANSI;
            var b = new List<byte>();
            b.AddRange(new byte[] { (byte)'F', (byte)'M', (byte)'R', 0, (byte)' ', (byte)'2', (byte)'0', 0 });
            Put(b, 0, ansi ? 2 : 4);
            if (ansi)
                Put(b, 0x0033FE00, 4);              // CBEFF id
            Put(b, 0, 2);                           // capture equipment
            Put(b, width, 2);
            Put(b, height, 2);
            Put(b, 197, 2); Put(b, 197, 2);         // resolution, pixels per cm
            Put(b, views.Length, 1);
            Put(b, 0, 1);
            for (int v = 0; v < views.Length; v++)
            {
                Put(b, views[v].finger, 1);
                Put(b, v << 4, 1);                  // view number, impression type
                Put(b, 60, 1);                      // quality
                Put(b, views[v].minutiae.Length, 1);
                foreach (int[] m in views[v].minutiae)
                {
                    Put(b, (m[0] << 14) | m[1], 2);
                    Put(b, m[2], 2);
                    Put(b, m[3], 1);
                    Put(b, 50, 1);
                }
                Put(b, 0, 2);                       // extended data length
            }
            Set(b, 8, b.Count, ansi ? 2 : 4);
            return b.ToArray();
        }

        /// <summary>Pixels of a gradient, so every position holds a known value.</summary>
        internal static byte[] Gradient(int width, int height)
        {
            byte[] pixels = new byte[width * height];
            for (int i = 0; i < pixels.Length; i++)
                pixels[i] = (byte)(i * 7 % 251);
            return pixels;
        }

        /// <summary>Minutiae along a line, count of them.</summary>
        internal static int[][] Minutiae(int count, int seed)
        {
            var list = new int[count][];
            for (int i = 0; i < count; i++)
                list[i] = new[] { 1 + i % 2, 20 + 9 * i + seed, 40 + 5 * i, (seed * 17 + i * 23) % 180 };
            return list;
        }
    }
}
