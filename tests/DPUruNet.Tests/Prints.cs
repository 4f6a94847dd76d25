using System;
using System.IO;
using System.Text;

namespace DPUruNet.Tests
{
    /// <summary>
    /// Draws prints and lays them on the reader stand-in's sensors (the files of DPFPDD_FINGERS).
    /// A print is rings of ridges about 8 px apart with gaps at places the seed picks: the same seed
    /// is the same finger, a shift of a few pixels another touch of it, another seed another finger.
    /// </summary>
    internal static class Prints
    {
        internal const int Width = 240;
        internal const int Height = 280;
        /// <summary>The stand-in's sensor frame.</summary>
        internal const int SensorWidth = 320;
        internal const int SensorHeight = 360;

        internal static byte[] Draw(int seed, int dx = 0, int dy = 0)
        {
            var random = new Random(seed);
            var gaps = new (int ring, double angle)[36];
            for (int i = 0; i < gaps.Length; i++)
                gaps[i] = (random.Next(2, 14), random.NextDouble() * 2 * Math.PI);

            byte[] pixels = new byte[Width * Height];
            for (int y = 0; y < Height; y++)
            {
                for (int x = 0; x < Width; x++)
                {
                    double rx = x - Width / 2 - dx, ry = y - Height / 2 - dy;
                    double r = Math.Sqrt(rx * rx + ry * ry), angle = Math.Atan2(ry, rx);
                    bool inside = (rx * rx) / (100.0 * 100.0) + (ry * ry) / (125.0 * 125.0) <= 1;
                    bool ridge = r % 8 < 4;
                    foreach (var gap in gaps)
                    {
                        double turn = Math.Abs(Math.IEEERemainder(angle - gap.angle, 2 * Math.PI));
                        if ((int)(r / 8) == gap.ring && turn * r < 5)
                            ridge = false;
                    }
                    pixels[y * Width + x] = (byte)(!inside ? 255 : ridge ? 40 : 220);
                }
            }
            return pixels;
        }

        internal static string SensorPath(int reader)
        {
            return Environment.GetEnvironmentVariable("DPFPDD_FINGERS").Split(':')[reader];
        }

        /// <summary>Lays a finger on a reader's sensor.</summary>
        internal static void Place(int reader, int seed, int dx = 0, int dy = 0)
        {
            WritePgm(SensorPath(reader), Draw(seed, dx, dy), Width, Height);
        }

        /// <summary>Lifts the finger from a reader's sensor.</summary>
        internal static void Lift(int reader)
        {
            File.Delete(SensorPath(reader));
        }

        /// <summary>Writes an 8-bit binary PGM whole at once, so a reader never sees half of it.</summary>
        internal static void WritePgm(string path, byte[] pixels, int width, int height)
        {
            using (var stream = File.Create(path + ".tmp"))
            {
                byte[] header = Encoding.ASCII.GetBytes(string.Format("P5\n{0} {1}\n255\n", width, height));
                stream.Write(header, 0, header.Length);
                stream.Write(pixels, 0, pixels.Length);
            }
            File.Move(path + ".tmp", path, true);
        }
    }
}
