// Stand-in for the GdPicture9 toolkit's GdPictureImaging: images by positive id in one table that
// GdPicturePDF shares, and packed DIBs in memory from Marshal.AllocHGlobal, which the caller frees.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using SkiaSharp;

namespace GdPicture9
{
    internal sealed class GdPictureImage
    {
        public int Width, Height;
        /// <summary>32 until the image is converted.</summary>
        public int BitCount = 32;
        /// <summary>Rows from the top.</summary>
        public SKColor[] Pixels;
    }

    public class GdPictureImaging
    {
        private static readonly ConcurrentDictionary<int, GdPictureImage> Images = new();
        private static int _lastId;

        internal static int Add(SKBitmap bitmap)
        {
            using (bitmap)
                return Add(new GdPictureImage { Width = bitmap.Width, Height = bitmap.Height, Pixels = bitmap.Pixels });
        }

        private static int Add(GdPictureImage image)
        {
            int id = Interlocked.Increment(ref _lastId);
            Images[id] = image;
            return id;
        }

        public GdPictureStatus ReleaseGdPictureImage(int id) =>
            Images.TryRemove(id, out _) ? GdPictureStatus.OK : GdPictureStatus.GenericError;

        public GdPictureStatus ConvertTo24BppRGB(int id) => Convert(id, 24, c => c.WithAlpha(255));

        /// <summary>Each channel to the nearest of 0, 51, ..., 255: palette index r*36+g*6+b.</summary>
        public GdPictureStatus ConvertTo8Bpp216(int id) =>
            Convert(id, 8, c => new SKColor(Level(c.Red), Level(c.Green), Level(c.Blue)));

        /// <summary>Black and white, split at the threshold that the image's own luminance
        /// histogram gives (Otsu's method).</summary>
        public GdPictureStatus ConvertTo1BppAT(int id)
        {
            if (!Images.TryGetValue(id, out GdPictureImage image))
                return GdPictureStatus.GenericError;
            int threshold = OtsuThreshold(image.Pixels);
            return Convert(id, 1, c => Luminance(c) > threshold ? SKColors.White : SKColors.Black);
        }

        public IntPtr GetDibFromGdPictureImage(int id)
        {
            if (!Images.TryGetValue(id, out GdPictureImage image))
                return IntPtr.Zero;
            int bits = image.BitCount, colors = bits == 1 ? 2 : bits == 8 ? 216 : 0;
            int stride = Stride(image.Width, bits);
            var stream = new MemoryStream();
            var writer = new BinaryWriter(stream);
            // BITMAPINFOHEADER: BI_RGB, bottom-up, 72 DPI.
            writer.Write(40);
            writer.Write(image.Width);
            writer.Write(image.Height);
            writer.Write((short)1);
            writer.Write((short)bits);
            writer.Write(0);
            writer.Write(stride * image.Height);
            writer.Write(2835);
            writer.Write(2835);
            writer.Write(colors);
            writer.Write(colors);
            for (int i = 0; i < colors; i++)
            {
                byte gray = (byte)(i * 255), r = (byte)(i / 36 * 51), g = (byte)(i / 6 % 6 * 51), b = (byte)(i % 6 * 51);
                writer.Write(bits == 1 ? new byte[] { gray, gray, gray, 0 } : new byte[] { b, g, r, 0 });
            }
            var row = new byte[stride];
            for (int y = image.Height - 1; y >= 0; y--)
            {
                Array.Clear(row);
                for (int x = 0; x < image.Width; x++)
                {
                    SKColor c = image.Pixels[y * image.Width + x];
                    int i = x * bits / 8;
                    if (bits == 1)
                        row[i] |= (byte)(c.Red == 0 ? 0 : 0x80 >> x % 8);
                    else if (bits == 8)
                        row[i] = (byte)(c.Red / 51 * 36 + c.Green / 51 * 6 + c.Blue / 51);
                    else
                    {
                        row[i] = c.Blue;
                        row[i + 1] = c.Green;
                        row[i + 2] = c.Red;
                        if (bits == 32)
                            row[i + 3] = c.Alpha;
                    }
                }
                writer.Write(row);
            }
            IntPtr dib = Marshal.AllocHGlobal((int)stream.Length);
            Marshal.Copy(stream.GetBuffer(), 0, dib, (int)stream.Length);
            return dib;
        }

        /// <summary>Reads a BI_RGB DIB of 1, 8, 24 or 32 bpp, bottom-up or top-down; 0 when it can't.</summary>
        public int CreateGdPictureImageFromDIB(IntPtr dib)
        {
            if (dib == IntPtr.Zero)
                return 0;
            int headerSize = Marshal.ReadInt32(dib), width = Marshal.ReadInt32(dib, 4), height = Marshal.ReadInt32(dib, 8);
            int bits = Marshal.ReadInt16(dib, 14), compression = Marshal.ReadInt32(dib, 16), used = Marshal.ReadInt32(dib, 32);
            if (headerSize < 40 || width <= 0 || height == 0 || compression != 0 || bits is not (1 or 8 or 24 or 32))
                return 0;
            int rows = Math.Abs(height), stride = Stride(width, bits);
            IntPtr palette = dib + headerSize;
            IntPtr data = palette + (bits > 8 ? 0 : used != 0 ? used : 1 << bits) * 4;
            var image = new GdPictureImage { Width = width, Height = rows, Pixels = new SKColor[width * rows] };
            var row = new byte[stride];
            for (int y = 0; y < rows; y++)
            {
                Marshal.Copy(data + (height > 0 ? rows - 1 - y : y) * stride, row, 0, stride);
                for (int x = 0; x < width; x++)
                {
                    int i = x * bits / 8;
                    image.Pixels[y * width + x] = bits switch
                    {
                        1 => PaletteColor(palette, row[i] >> 7 - x % 8 & 1),
                        8 => PaletteColor(palette, row[i]),
                        24 => new SKColor(row[i + 2], row[i + 1], row[i]),
                        _ => new SKColor(row[i + 2], row[i + 1], row[i], row[i + 3])
                    };
                }
            }
            return Add(image);
        }

        /// <summary>Reads the X clipboard's PNG with xclip; 0 when it holds no image.</summary>
        public int CreateGdPictureImageFromClipboard()
        {
            // This stub reads the X clipboard through an external xclip process, unlike GdPicture,
            // which reads the Windows clipboard.
            var start = new ProcessStartInfo("xclip", "-selection clipboard -t image/png -o")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using Process xclip = Process.Start(start);
            var png = new MemoryStream();
            xclip.StandardOutput.BaseStream.CopyTo(png);
            xclip.WaitForExit();
            SKBitmap bitmap = xclip.ExitCode == 0 && png.Length > 0 ? SKBitmap.Decode(png.ToArray()) : null;
            return bitmap == null ? 0 : Add(bitmap);
        }

        private static GdPictureStatus Convert(int id, int bitCount, Func<SKColor, SKColor> map)
        {
            if (!Images.TryGetValue(id, out GdPictureImage image))
                return GdPictureStatus.GenericError;
            for (int i = 0; i < image.Pixels.Length; i++)
                image.Pixels[i] = map(image.Pixels[i]);
            image.BitCount = bitCount;
            return GdPictureStatus.OK;
        }

        private static int OtsuThreshold(SKColor[] pixels)
        {
            var histogram = new long[256];
            foreach (SKColor c in pixels)
                histogram[Luminance(c)]++;
            long total = pixels.Length, sum = 0, below = 0, sumBelow = 0;
            for (int level = 0; level < 256; level++)
                sum += level * histogram[level];
            // An image of one level keeps the middle, so a white page stays white and black stays black.
            int best = 127;
            double bestVariance = 0;
            for (int level = 0; level < 255; level++)
            {
                below += histogram[level];
                sumBelow += level * histogram[level];
                long above = total - below;
                if (below == 0 || above == 0)
                    continue;
                double gap = (double)sumBelow / below - (double)(sum - sumBelow) / above;
                double variance = (double)below * above * gap * gap;
                if (variance > bestVariance)
                {
                    bestVariance = variance;
                    best = level;
                }
            }
            return best;
        }

        private static int Luminance(SKColor c) => (c.Red * 299 + c.Green * 587 + c.Blue * 114) / 1000;

        private static byte Level(byte channel) => (byte)((channel + 25) / 51 * 51);

        private static int Stride(int width, int bits) => (width * bits + 31) / 32 * 4;

        private static SKColor PaletteColor(IntPtr palette, int index) =>
            new SKColor((uint)Marshal.ReadInt32(palette, index * 4) | 0xFF000000);
    }
}
