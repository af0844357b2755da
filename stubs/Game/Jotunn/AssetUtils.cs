// Stand-in for Jotunn's AssetUtils.LoadImage: decodes a PNG (8-bit RGB or RGBA, not interlaced)
// into a texture's size and pixels. Unity's rows run bottom up, PNG's top down.
using System.IO;
using System.IO.Compression;
using System.Text;
using UnityEngine;

namespace Jotunn.Utils
{
    /// <summary>
    /// Checks the PNG signature, then walks the chunks to read the header and join the IDAT data.
    /// It inflates that data past the 2-byte zlib header, undoes each row's filter into raw bytes,
    /// and flips the rows into a Color array that resizes and fills the texture. Each false return
    /// happens before the texture is changed.
    /// </summary>
    public static class AssetUtils
    {
        private static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        public static bool LoadImage(Texture2D texture, byte[] data)
        {
            for (int i = 0; i < Signature.Length; i++)
                if (data.Length <= i || data[i] != Signature[i]) return false;
            int width = 0, height = 0, channels = 0;
            MemoryStream compressed = new MemoryStream();
            for (int pos = 8; pos + 8 <= data.Length;)
            {
                int length = BigEndian(data, pos);
                string type = Encoding.ASCII.GetString(data, pos + 4, 4);
                int body = pos + 8;
                if (type == "IHDR")
                {
                    width = BigEndian(data, body);
                    height = BigEndian(data, body + 4);
                    byte depth = data[body + 8], colorType = data[body + 9], interlace = data[body + 12];
                    if (depth != 8 || interlace != 0 || (colorType != 2 && colorType != 6)) return false;
                    channels = colorType == 6 ? 4 : 3;
                }
                else if (type == "IDAT") compressed.Write(data, body, length);
                else if (type == "IEND") break;
                pos = body + length + 4;
            }
            if (channels == 0) return false;

            // The image data is a zlib stream: a 2-byte header, then deflate.
            int stride = width * channels;
            byte[] rows = new byte[height * (stride + 1)];
            byte[] zlib = compressed.ToArray();
            using (DeflateStream inflate = new DeflateStream(new MemoryStream(zlib, 2, zlib.Length - 2), CompressionMode.Decompress))
            {
                int read = 0;
                for (int n; read < rows.Length && (n = inflate.Read(rows, read, rows.Length - read)) > 0;) read += n;
                if (read < rows.Length) return false;
            }

            byte[] pixels = new byte[height * stride];
            for (int y = 0; y < height; y++)
            {
                byte filter = rows[y * (stride + 1)];
                for (int x = 0; x < stride; x++)
                {
                    int a = x >= channels ? pixels[y * stride + x - channels] : 0;
                    int b = y > 0 ? pixels[(y - 1) * stride + x] : 0;
                    int c = x >= channels && y > 0 ? pixels[(y - 1) * stride + x - channels] : 0;
                    int value = rows[y * (stride + 1) + 1 + x];
                    if (filter == 1) value += a;
                    else if (filter == 2) value += b;
                    else if (filter == 3) value += (a + b) / 2;
                    else if (filter == 4) value += Paeth(a, b, c);
                    pixels[y * stride + x] = (byte)value;
                }
            }

            Color[] colors = new Color[width * height];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    int p = y * stride + x * channels;
                    colors[(height - 1 - y) * width + x] = new Color(pixels[p] / 255f, pixels[p + 1] / 255f, pixels[p + 2] / 255f,
                        channels == 4 ? pixels[p + 3] / 255f : 1f);
                }
            texture.Reinitialize(width, height);
            texture.SetPixels(colors);
            texture.Apply();
            return true;
        }

        private static int BigEndian(byte[] data, int pos)
            => data[pos] << 24 | data[pos + 1] << 16 | data[pos + 2] << 8 | data[pos + 3];

        private static int Paeth(int a, int b, int c)
        {
            int p = a + b - c;
            int pa = System.Math.Abs(p - a), pb = System.Math.Abs(p - b), pc = System.Math.Abs(p - c);
            return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
        }
    }
}
