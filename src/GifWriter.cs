/*
 * Writes a looping animated GIF from the RGBA frames that Clips keeps. The frames arrive bottom-up,
 * as the GPU readback gives them, so rows are read last to first. Colours map onto one fixed global
 * palette (a 6 x 7 x 6 colour cube), each frame is LZW-compressed with 8-bit minimum codes, every
 * frame but the last shows for the given delay, and the last one holds for holdCentiseconds.
 * With big set, each pixel is doubled, so a 240 x 144 clip becomes 480 x 288.
 */
using System.Collections.Generic;
using System.IO;

namespace LannoDor
{
    internal static class GifWriter
    {
        private const int Reds = 6, Greens = 7, Blues = 6;

        internal static byte[] Encode(List<byte[]> frames, int width, int height, int delayCentiseconds, int holdCentiseconds, bool big)
        {
            if (frames == null || frames.Count == 0 || width <= 0 || height <= 0) return null;
            int scale = big ? 2 : 1, outW = width * scale, outH = height * scale;
            using var gif = new MemoryStream();
            var w = new BinaryWriter(gif);

            w.Write("GIF89a".ToCharArray());
            w.Write((ushort)outW);
            w.Write((ushort)outH);
            w.Write((byte)0xF7);   // global colour table of 256 entries, 8 bits per colour
            w.Write((byte)0);
            w.Write((byte)0);
            for (int i = 0; i < 256; i++)
            {
                int r = i / (Greens * Blues), g = i / Blues % Greens, b = i % Blues;
                bool used = i < Reds * Greens * Blues;
                w.Write((byte)(used ? r * 255 / (Reds - 1) : 0));
                w.Write((byte)(used ? g * 255 / (Greens - 1) : 0));
                w.Write((byte)(used ? b * 255 / (Blues - 1) : 0));
            }
            // NETSCAPE2.0 application extension: loop forever.
            w.Write(new byte[] { 0x21, 0xFF, 0x0B });
            w.Write("NETSCAPE2.0".ToCharArray());
            w.Write(new byte[] { 0x03, 0x01, 0x00, 0x00, 0x00 });

            var indices = new byte[outW * outH];
            for (int f = 0; f < frames.Count; f++)
            {
                byte[] rgba = frames[f];
                for (int y = 0; y < outH; y++)
                {
                    int srcRow = height - 1 - y / scale;
                    for (int x = 0; x < outW; x++)
                    {
                        int o = (srcRow * width + x / scale) * 4;
                        indices[y * outW + x] = rgba != null && o + 2 < rgba.Length ? Nearest(rgba[o], rgba[o + 1], rgba[o + 2]) : (byte)0;
                    }
                }
                int delay = f == frames.Count - 1 ? holdCentiseconds : delayCentiseconds;
                // Graphic control extension: no transparency, the frame's delay.
                w.Write(new byte[] { 0x21, 0xF9, 0x04, 0x00 });
                w.Write((ushort)System.Math.Max(0, delay));
                w.Write(new byte[] { 0x00, 0x00 });
                // Image descriptor covering the whole canvas, no local colour table.
                w.Write((byte)0x2C);
                w.Write((ushort)0);
                w.Write((ushort)0);
                w.Write((ushort)outW);
                w.Write((ushort)outH);
                w.Write((byte)0);
                w.Write((byte)8);
                WriteBlocks(w, Lzw(indices));
            }
            w.Write((byte)0x3B);
            w.Flush();
            return gif.ToArray();
        }

        private static byte Nearest(byte r, byte g, byte b)
            => (byte)(((r * (Reds - 1) + 127) / 255) * Greens * Blues + ((g * (Greens - 1) + 127) / 255) * Blues + (b * (Blues - 1) + 127) / 255);

        /// <summary>Variable-width LZW as GIF wants it: codes packed least significant bit first, a clear
        /// code first and whenever the table reaches 4096 entries, and the end code last.</summary>
        private static byte[] Lzw(byte[] pixels)
        {
            const int minBits = 8, clear = 1 << minBits, end = clear + 1;
            var output = new List<byte>();
            int bitBuffer = 0, bitCount = 0, codeBits = minBits + 1, next = end + 1;
            var table = new Dictionary<int, int>();

            void Emit(int code)
            {
                bitBuffer |= code << bitCount;
                bitCount += codeBits;
                while (bitCount >= 8)
                {
                    output.Add((byte)bitBuffer);
                    bitBuffer >>= 8;
                    bitCount -= 8;
                }
            }

            Emit(clear);
            int prefix = pixels[0];
            for (int i = 1; i < pixels.Length; i++)
            {
                int key = (prefix << 8) | pixels[i];
                if (table.TryGetValue(key, out int code)) { prefix = code; continue; }
                Emit(prefix);
                if (next < 4096)
                {
                    table[key] = next++;
                    if (next > (1 << codeBits) && codeBits < 12) codeBits++;
                }
                else
                {
                    Emit(clear);
                    table.Clear();
                    next = end + 1;
                    codeBits = minBits + 1;
                }
                prefix = pixels[i];
            }
            Emit(prefix);
            Emit(end);
            if (bitCount > 0) output.Add((byte)bitBuffer);
            return output.ToArray();
        }

        private static void WriteBlocks(BinaryWriter w, byte[] data)
        {
            for (int at = 0; at < data.Length; at += 255)
            {
                int n = System.Math.Min(255, data.Length - at);
                w.Write((byte)n);
                w.Write(data, at, n);
            }
            w.Write((byte)0);
        }
    }
}
