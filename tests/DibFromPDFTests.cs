/*
 * Runs the COM component against two-pages.pdf and checks the packed DIBs it returns by reading
 * their BITMAPINFOHEADER fields and pixels straight from unmanaged memory. Tests free each
 * non-zero DIB they receive with Marshal.FreeHGlobal. Pixel is the shared reader: it finds a row
 * from the header's width, height sign, bit count and palette size, so a test can ask for a pixel
 * by top-down coordinates whatever the row order. The clipboard test drives the X clipboard
 * through xclip, so it needs that tool and an X display.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using SkiaSharp;
using SyneRio.Pdf2ImageCom;
using Xunit;

/// <summary>
/// Plays the COM client: DibFromPDF is created and called only through IDibFromPDF. two-pages.pdf
/// has a 300.5 x 200 page with a black square and a 150 x 400 page with a red rectangle.
/// </summary>
public class DibFromPDFTests
{
    private readonly IDibFromPDF com = new DibFromPDF();
    /// <summary>
    /// The PDF is looked up next to the test assembly, so it must be copied to the output folder.
    /// </summary>
    private readonly string pdf = Path.Combine(AppContext.BaseDirectory, "two-pages.pdf");

    [Fact]
    public void SetSerialRefusesAKey() => Assert.False(com.SetSerial("ABCD-1234-EFGH-5678"));

    [Fact]
    public void GetPageCountCountsThePagesAndGivesZeroForAMissingFile()
    {
        Assert.Equal(2, com.GetPageCount(pdf));
        Assert.Equal(0, com.GetPageCount("missing.pdf"));
    }

    [Fact]
    public void PageSizeIsThatOfPageNPageTruncated()
    {
        // Sizes are whole points, so page 1's 300.5 comes back as 300.
        Assert.Equal(new[] { 300, 200, 150, 400 },
            new[] { com.GetPageWidth(pdf, 1), com.GetPageHeight(pdf, 1), com.GetPageWidth(pdf, 2), com.GetPageHeight(pdf, 2) });
        Assert.Equal(0, com.GetPageWidth("missing.pdf", 1));
    }

    [Theory]
    [InlineData(1, 1)]
    [InlineData(4, 8)]
    [InlineData(8, 8)]
    [InlineData(24, 24)]
    [InlineData(32, 24)]
    public void GetDIBFromFileGivesTheBitCountOfNBPP(int nBPP, int bitCount)
    {
        // At 144 DPI the 150 x 400 point page becomes 150 * 144 / 72 = 300 by 400 * 2 = 800
        // pixels. Whatever the requested depth, only the bit count changes.
        IntPtr dib = com.GetDIBFromFile(pdf, 2, 144, nBPP);
        Assert.Equal(new[] { 40, 300, 800, bitCount },
            new[] { Marshal.ReadInt32(dib), Marshal.ReadInt32(dib, 4), Marshal.ReadInt32(dib, 8), Marshal.ReadInt16(dib, 14) });
        Marshal.FreeHGlobal(dib);
    }

    [Fact]
    public void GetDIBFromFileRendersThePageAndGivesZeroForAMissingFile()
    {
        IntPtr dib = com.GetDIBFromFile(pdf, 1, 72, 1);
        // Offset 40 is just past the 40-byte header, so it holds palette entry 0.
        Assert.Equal(0, Marshal.ReadInt32(dib, 40)); // palette entry 0 is black
        // At 72 DPI one point is one pixel, so (100, 100) lies in the black square (index 0) and
        // (10, 10) on white paper (index 1).
        Assert.Equal((0, 1), (Pixel(dib, 100, 100), Pixel(dib, 10, 10)));
        Marshal.FreeHGlobal(dib);
        dib = com.GetDIBFromFile(pdf, 2, 72, 8);
        // In the 216-colour palette, index = r*36 + g*6 + b with each channel as 0 to 5. 180 =
        // 5*36 is pure red, and 215 = 5*36 + 5*6 + 5 is white.
        Assert.Equal((180, 215), (Pixel(dib, 75, 200), Pixel(dib, 10, 10)));
        Marshal.FreeHGlobal(dib);
        Assert.Equal(IntPtr.Zero, com.GetDIBFromFile("missing.pdf", 1, 72, 24));
    }

    [Fact]
    public void GetAdaptiveDIBSeparatesTwoGreysAndGivesZeroForZero()
    {
        // 24 bpp, 4 x 1, bottom-up: two pixels of grey 150, then two of grey 220.
        var bytes = new byte[52];
        // Offset 12 packs planes (1, low half) and the bit count (24, high half at offset 14) into
        // one int. The 52 bytes are the 40-byte header plus one 12-byte row, and 12 is already a
        // multiple of 4.
        foreach (var (offset, value) in new[] { (0, 40), (4, 4), (8, 1), (12, 1 | 24 << 16) })
            BitConverter.GetBytes(value).CopyTo(bytes, offset);
        for (int i = 0; i < 12; i++)
            bytes[40 + i] = (byte)(i < 6 ? 150 : 220);
        IntPtr dib = Marshal.AllocHGlobal(bytes.Length);
        Marshal.Copy(bytes, 0, dib, bytes.Length);
        IntPtr adaptive = com.GetAdaptiveDIB(dib);
        Assert.Equal(1, Marshal.ReadInt16(adaptive, 14));
        // The grey-level split falls at 150, the first level that separates the two greys. Grey
        // 150 is not above it, so it maps to index 0, and grey 220 maps to 1.
        Assert.Equal(new[] { 0, 0, 1, 1 }, new[] { Pixel(adaptive, 0, 0), Pixel(adaptive, 1, 0), Pixel(adaptive, 2, 0), Pixel(adaptive, 3, 0) });
        Marshal.FreeHGlobal(dib);
        Marshal.FreeHGlobal(adaptive);
        Assert.Equal(IntPtr.Zero, com.GetAdaptiveDIB(IntPtr.Zero));
    }

    [Fact]
    public void GetDIBFromClipboardTakesItsPngAndGivesZeroForText()
    {
        string file = Path.GetTempFileName();
        using (var bitmap = new SKBitmap(3, 2))
        {
            bitmap.Erase(SKColors.Blue);
            bitmap.SetPixel(0, 0, SKColors.Red);
            File.WriteAllBytes(file, bitmap.Encode(SKEncodedImageFormat.Png, 100).ToArray());
        }
        Xclip("-t image/png -i " + file);
        IntPtr dib = com.GetDIBFromClipboard();
        // The clipboard image was never converted, so it arrives at 32 bpp.
        Assert.Equal(new[] { 3, 2, 32 }, new[] { Marshal.ReadInt32(dib, 4), Marshal.ReadInt32(dib, 8), Marshal.ReadInt16(dib, 14) });
        // Pixel gives 0xRRGGBB here: the red corner at (0, 0) and the blue fill at (2, 1).
        Assert.Equal((0xFF0000, 0x0000FF), (Pixel(dib, 0, 0), Pixel(dib, 2, 1)));
        Marshal.FreeHGlobal(dib);
        File.WriteAllText(file, "text");
        // With only text on the clipboard, the PNG request yields no decodable image, so the
        // expected result is zero.
        Xclip("-i " + file);
        Assert.Equal(IntPtr.Zero, com.GetDIBFromClipboard());
        File.Delete(file);
    }

    private static void Xclip(string arguments) => Process.Start("xclip", "-selection clipboard " + arguments).WaitForExit();

    /// <summary>Pixel (x, y) of a packed DIB, y from the top: the palette index up to 8 bpp, else 0xRRGGBB.</summary>
    private static int Pixel(IntPtr dib, int x, int y)
    {
        int width = Marshal.ReadInt32(dib, 4), height = Marshal.ReadInt32(dib, 8), bits = Marshal.ReadInt16(dib, 14);
        // A non-zero biClrUsed gives the palette size; otherwise the palette is full, at 2 to the
        // power of the bit count.
        int colors = bits > 8 ? 0 : Marshal.ReadInt32(dib, 32) is int used and not 0 ? used : 1 << bits;
        // The header is taken to be 40 bytes, the size every DIB in these tests carries.
        IntPtr row = dib + 40 + colors * 4 + (height > 0 ? height - 1 - y : y) * ((width * bits + 31) / 32 * 4);
        int i = x * bits / 8;
        return bits switch
        {
            1 => Marshal.ReadByte(row, i) >> 7 - x % 8 & 1,
            8 => Marshal.ReadByte(row, i),
            _ => Marshal.ReadByte(row, i + 2) << 16 | Marshal.ReadByte(row, i + 1) << 8 | Marshal.ReadByte(row, i)
        };
    }
}
