/*
 * Exposes PDF page queries and page rendering to COM clients through the GdPicture library. Each
 * query and render call loads the named file afresh and works on the page it selects, so calls
 * share no document state and may come in any order. SetSerial registers a license key separately.
 * Load failures come back as 0, or as a zero pointer from rendering, rather than as exceptions.
 */
using System;
using System.Runtime.InteropServices;
using GdPicture;

namespace SyneRio.Pdf2ImageCom
{
    /// <summary>
    /// COM interface. The DispId values fix the dispatch numbers that late-bound clients call, and
    /// every file name is marshalled as an ANSI (LPStr) string.
    /// </summary>
    [Guid("755E1F35-262C-4816-9D85-31A35E6C9A40")]
    public interface IDibFromPDF
    {
        [DispId(1)]
        bool SetSerial([MarshalAs(UnmanagedType.LPStr)] string serial);
        [DispId(2)]
        int GetPageCount([MarshalAs(UnmanagedType.LPStr)]string filename);
        [DispId(3)]
        System.IntPtr GetDIBFromFile([MarshalAs(UnmanagedType.LPStr)]string filename, int nPage, int nDPI, int nBPP);
        [DispId(4)]
        int GetPageHeight([MarshalAs(UnmanagedType.LPStr)]string filename, int nPage);
        [DispId(5)]
        int GetPageWidth([MarshalAs(UnmanagedType.LPStr)]string filename, int nPage);
    }
    /// <summary>
    /// ClassInterfaceType.None exposes only the IDibFromPDF members to COM, and the fixed Guid is
    /// the identity the class is registered under.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("DD704315-4A5F-4002-A644-E892F988C376")]
    public class DibFromPDF : IDibFromPDF
    {
        /// <summary>
        /// COM activation needs a public parameterless constructor.
        /// </summary>
        public DibFromPDF()
        {
        }

        /// <summary>
        /// Returns 0 when LoadFromFile does not report OK.
        /// </summary>
        public int GetPageCount(string filename)
        {
            GdPicturePDF pdf = new GdPicturePDF();
            int iPageCount = 0;
            GdPictureStatus status = pdf.LoadFromFile(filename, false);
            if (status == GdPictureStatus.OK)
            {
                iPageCount = pdf.GetPageCount();
            }
            pdf.CloseDocument();
            return iPageCount;
        }
        /// <summary>
        /// The int cast truncates the width that GdPicture reports for page nPage toward zero, and
        /// the method returns 0 when the file fails to load.
        /// </summary>
        public int GetPageWidth(string filename,int nPage)
        {
            GdPicturePDF pdf = new GdPicturePDF();
            int width = 0;
            GdPictureStatus status = pdf.LoadFromFile(filename, false);
            if (status == GdPictureStatus.OK)
            {
                pdf.SelectPage(nPage);
                width = (int)(pdf.GetPageWidth());
            }
            pdf.CloseDocument();
            return width;
        }

        /// <summary>
        /// Same pattern as GetPageWidth, for height.
        /// </summary>
        public int GetPageHeight(string filename, int nPage)
        {
            GdPicturePDF pdf = new GdPicturePDF();
            int height = 0;
            GdPictureStatus status = pdf.LoadFromFile(filename, false);
            if (status == GdPictureStatus.OK)
            {
                pdf.SelectPage(nPage);
                height = (int)(pdf.GetPageHeight());
            }
            pdf.CloseDocument();
            return height;
        }
        /// <summary>
        /// Wraps license registration so that any exception reaches the COM caller as false
        /// instead.
        /// </summary>
        public bool SetSerial(string serial)
        {
            bool result = false;
            try {
                LicenseManager lic = new LicenseManager();
                result=lic.RegisterKEY(serial);
            }
            catch  {
                result = false;
            }
            return result;
        }
        /// <summary>
        /// Renders page nPage at nDPI, converts the image to the requested depth and returns it as
        /// a DIB handle. Returns IntPtr.Zero if loading fails or if any step throws.
        /// </summary>
        public IntPtr GetDIBFromFile(String filename, int nPage, int nDPI, int nBPP)
        { 
            try
            {
                GdPicturePDF pdf = new GdPicturePDF();

                GdPictureStatus status = pdf.LoadFromFile(filename, false);
                if (status == GdPictureStatus.OK)
                {
                    pdf.SelectPage(nPage);
                    //first basic render
                    int id = pdf.RenderPageToGdPictureImage(nDPI, true); 
                    GdPictureImaging gdPictureImaging1 = new GdPictureImaging();
                    // nBPP 1 gives 1-bit; 4 and 8 both give the same 8-bit conversion; 24 and any
                    // other value give 24-bit RGB.
                    switch (nBPP)
                    {
                        case 1:
                            gdPictureImaging1.ConvertTo1BppAT(id); break;
                        case 4:
                            gdPictureImaging1.ConvertTo8Bpp216(id); break;
                        case 8:
                            gdPictureImaging1.ConvertTo8Bpp216(id); break;
                        case 24:
                            gdPictureImaging1.ConvertTo24BppRGB(id); break;
                        default:
                            gdPictureImaging1.ConvertTo24BppRGB(id); break;
                    }

                    IntPtr hBmp = gdPictureImaging1.GetDibFromGdPictureImage(id);
                    // The intermediate GdPicture image is released once the DIB has been taken,
                    // and hBmp goes back to the caller.
                    gdPictureImaging1.ReleaseGdPictureImage(id);

                    pdf.CloseDocument();
                    return hBmp;
                }
            }
            catch (System.Exception)
            {
            }
            return System.IntPtr.Zero;
        }

    }
}
