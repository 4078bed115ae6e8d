/*
 * Wraps GdPicture in a COM component that reads a PDF's page count and page size, renders one PDF
 * page to a device-independent bitmap (DIB) at a chosen resolution and bit depth, converts an
 * existing DIB to 1 bit per pixel, and reads a DIB from the clipboard. Each PDF method loads the
 * file again from its path, so no document stays open between calls and the class keeps no fields.
 * The DIB methods turn any exception into IntPtr.Zero, while the page count and size methods
 * return 0 when loading fails.
 */
using System;
using GdPicture9;
using System.Runtime.InteropServices;

namespace SyneRio.Pdf2ImageCom
{
    /// <summary>
    /// The DispIds fix the IDispatch member numbers late-bound clients call, and LPStr means each
    /// filename or serial arrives as an ANSI character pointer.
    /// </summary>
    [Guid("755E1F35-262C-4816-9D85-31A35E6C9A40")]
    public interface IDibFromPDF
    {
        [DispId(1)]
        bool SetSerial([MarshalAs(UnmanagedType.LPStr)] string serial);

        [DispId(2)]
        int GetPageCount([MarshalAs(UnmanagedType.LPStr)] string filename);

        [DispId(3)]
        IntPtr GetDIBFromFile(
            [MarshalAs(UnmanagedType.LPStr)] string filename,
            int nPage,
            int nDPI,
            int nBPP
        );

        [DispId(4)]
        int GetPageHeight([MarshalAs(UnmanagedType.LPStr)] string filename, int nPage);

        [DispId(5)]
        int GetPageWidth([MarshalAs(UnmanagedType.LPStr)] string filename, int nPage);

        [DispId(6)]
        IntPtr GetAdaptiveDIB(IntPtr pDIB);

        [DispId(7)]
        IntPtr GetDIBFromClipboard();
    }

    /// <summary>
    /// ClassInterfaceType.None keeps an automatic class interface from being generated, so COM
    /// clients reach these methods only through IDibFromPDF.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None), Guid("DD704315-4A5F-4002-A644-E892F988C376")]
    public class DibFromPDF : IDibFromPDF
    {
        public DibFromPDF()
        {

        }

        public int GetPageCount(string filename)
        {
            int nCount = 0;
            GdPicturePDF PDF = new GdPicturePDF();

            GdPictureStatus res = PDF.LoadFromFile(filename, false);

            if (res == GdPictureStatus.OK)
                nCount = PDF.GetPageCount();

            // The document is closed whether or not the load succeeded, and 0 is returned when it
            // did not.
            PDF.CloseDocument();

            return nCount;
        }

        public int GetPageWidth(string filename, int nPage)
        {
            int nWidth = 0;
            GdPicturePDF PDF = new GdPicturePDF();

            GdPictureStatus res = PDF.LoadFromFile(filename, false);

            if (res == GdPictureStatus.OK)
            {
                PDF.SelectPage(nPage);
                // The cast drops any fraction, so a width of 612.7 comes back as 612.
                nWidth = (int)PDF.GetPageWidth();
            }

            PDF.CloseDocument();

            return nWidth;
        }

        public int GetPageHeight(string filename, int nPage)
        {
            int nHeight = 0;
            GdPicturePDF PDF = new GdPicturePDF();

            GdPictureStatus res = PDF.LoadFromFile(filename, false);

            if (res == GdPictureStatus.OK)
            {
                PDF.SelectPage(nPage);
                nHeight = (int)PDF.GetPageHeight();
            }

            PDF.CloseDocument();

            return nHeight;
        }

        public bool SetSerial(string serial)
        {
            bool bRes = false;

            try
            {
                LicenseManager lm = new LicenseManager();
                // Any exception from registration is reported as false instead of reaching the COM
                // caller.
                bRes = lm.RegisterKEY(serial);
            }
            catch
            {
                bRes = false;
            }

            return bRes;
        }

        public IntPtr GetDIBFromFile(string filename, int nPage, int nDPI, int nBPP)
        {
            try
            {
                GdPicturePDF PDF = new GdPicturePDF();
                GdPictureStatus res = PDF.LoadFromFile(filename, false);

                if (res == GdPictureStatus.OK)
                {
                    PDF.SelectPage(nPage);

                    // hImg is a GdPicture image handle for the rendered page, which is recolored
                    // in place below.
                    int hImg = PDF.RenderPageToGdPictureImage(nDPI, true);
                    GdPictureImaging Imaging = new GdPictureImaging();

                    // Requests for 4 and 8 bits both produce an 8-bit image, and 24 or any other
                    // value, such as 32, produces 24-bit RGB.
                    switch (nBPP)
                    {
                        case 1:
                            Imaging.ConvertTo1BppAT(hImg);
                            break;
                        case 4:
                        case 8:
                            Imaging.ConvertTo8Bpp216(hImg);
                            break;
                        case 24:
                            Imaging.ConvertTo24BppRGB(hImg);
                            break;
                        default:
                            Imaging.ConvertTo24BppRGB(hImg);
                            break;
                    }

                    // The DIB is taken before the handle is released, since hImg cannot be used
                    // after ReleaseGdPictureImage.
                    IntPtr pRes = Imaging.GetDibFromGdPictureImage(hImg);
                    Imaging.ReleaseGdPictureImage(hImg);
                    PDF.CloseDocument();

                    return pRes;
                }

                return IntPtr.Zero;
            }
            catch (Exception)
            {
                return IntPtr.Zero;
            }
        }

        public IntPtr GetAdaptiveDIB(IntPtr pDIB)
        {
            try
            {
                GdPictureImaging Imaging = new GdPictureImaging();
                int hImg = Imaging.CreateGdPictureImageFromDIB(pDIB);

                // A handle above zero marks success, and anything else yields IntPtr.Zero.
                if (hImg > 0)
                {
                    // The input is converted to 1 bit per pixel whatever its original depth.
                    Imaging.ConvertTo1BppAT(hImg);
                    IntPtr pRes = Imaging.GetDibFromGdPictureImage(hImg);
                    Imaging.ReleaseGdPictureImage(hImg);

                    return pRes;
                }

                return IntPtr.Zero;
            }
            catch (Exception)
            {
                return IntPtr.Zero;
            }
        }

        public IntPtr GetDIBFromClipboard()
        {
            try
            {
                GdPictureImaging Imaging = new GdPictureImaging();
                int hImg = Imaging.CreateGdPictureImageFromClipboard();

                if (hImg > 0)
                {
                    // Clipboard content keeps its own bit depth, unlike the two rendering methods
                    // above.
                    IntPtr pRes = Imaging.GetDibFromGdPictureImage(hImg);
                    Imaging.ReleaseGdPictureImage(hImg);

                    return pRes;
                }

                return IntPtr.Zero;
            }
            catch (Exception)
            {
                return IntPtr.Zero;
            }
        }
    }
}
