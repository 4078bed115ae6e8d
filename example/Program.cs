// Plays the COM client: creates DibFromPDF and calls it only through IDibFromPDF.
using System;
using System.IO;
using System.Runtime.InteropServices;
using SyneRio.Pdf2ImageCom;

if (args.Length < 1)
{
    Console.Error.WriteLine("usage: dotnet run --project example -- FILE.pdf [PAGE] [DPI] [BPP] [KEY]");
    return 1;
}
string file = args[0];
// Missing arguments fall back to page 1, 150 DPI and 24 bpp. A non-numeric argument makes
// int.Parse throw, which ends the program.
int page = args.Length > 1 ? int.Parse(args[1]) : 1;
int dpi = args.Length > 2 ? int.Parse(args[2]) : 150;
int bpp = args.Length > 3 ? int.Parse(args[3]) : 24;
IDibFromPDF com = new DibFromPDF();

Console.WriteLine($"pages: {com.GetPageCount(file)}");
Console.WriteLine($"page {page}: {com.GetPageWidth(file, page)} x {com.GetPageHeight(file, page)} points");
IntPtr dib = com.GetDIBFromFile(file, page, dpi, bpp);
// The adaptive DIB has to be made here, because Save frees the source DIB on the next line.
IntPtr adaptive = com.GetAdaptiveDIB(dib);
Save(dib, "page.bmp");
Save(adaptive, "page-adaptive.bmp");
IntPtr clipboard = com.GetDIBFromClipboard();
if (clipboard == IntPtr.Zero)
    Console.WriteLine("clipboard.bmp: the clipboard holds no image");
else
    Save(clipboard, "clipboard.bmp");
if (args.Length > 4)
    Console.WriteLine($"SetSerial: {com.SetSerial(args[4])}");
return 0;

// Writes a packed DIB behind a BITMAPFILEHEADER, then frees it; a zero DIB is only reported.
static void Save(IntPtr dib, string path)
{
    if (dib == IntPtr.Zero)
    {
        Console.WriteLine($"{path}: not written, the DIB is zero");
        return;
    }
    int headerSize = Marshal.ReadInt32(dib), width = Marshal.ReadInt32(dib, 4), height = Marshal.ReadInt32(dib, 8);
    int bits = Marshal.ReadInt16(dib, 14), colors = Marshal.ReadInt32(dib, 32);
    // A biClrUsed of zero means a full palette at 8 bpp or less: 2 entries at 1 bpp, 256 at 8.
    if (colors == 0 && bits <= 8)
        colors = 1 << bits;
    // Rows are padded to 4 bytes. For 300 pixels at 1 bpp a row is (300 + 31) / 32 * 4 = 40 bytes,
    // and the pixels start at 40 + 2 * 4 = 48. Height is negative for top-down DIBs, hence
    // Math.Abs.
    int offset = headerSize + colors * 4, size = offset + (width * bits + 31) / 32 * 4 * Math.Abs(height);
    var bytes = new byte[size];
    Marshal.Copy(dib, bytes, 0, size);
    // The DIB is freed as soon as it is copied, so the caller must not touch the pointer after
    // Save.
    Marshal.FreeHGlobal(dib);
    using (var writer = new BinaryWriter(File.Create(path)))
    {
        writer.Write((byte)'B');
        writer.Write((byte)'M');
        writer.Write(14 + size);
        writer.Write(0);
        // The pixel offset also counts the 14-byte file header.
        writer.Write(14 + offset);
        writer.Write(bytes);
    }
    Console.WriteLine($"{path}: {width} x {Math.Abs(height)}, {bits} bpp");
}
