// Stand-in for the GdPicture9 toolkit's GdPicturePDF: hands the PDF work to PDFtoImage (PDFium).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using PDFtoImage;

namespace GdPicture9
{
    public class GdPicturePDF
    {
        private byte[] _pdf;
        private IList<SizeF> _pageSizes;
        private int _page;

        public GdPictureStatus LoadFromFile(string filePath, bool loadInMemory)
        {
            try
            {
                // The stub ignores loadInMemory and always reads the whole file into memory.
                // GdPicture, given false, reads from the file as needed.
                byte[] pdf = File.ReadAllBytes(filePath);
                _pageSizes = Conversion.GetPageSizes(pdf);
                _pdf = pdf;
                _page = 1;
                return GdPictureStatus.OK;
            }
            catch (Exception)
            {
                return GdPictureStatus.GenericError;
            }
        }

        public int GetPageCount() => _pageSizes?.Count ?? 0;

        /// <summary>Pages count from 1; out of range the selection stays.</summary>
        public GdPictureStatus SelectPage(int page)
        {
            if (page < 1 || page > GetPageCount())
                return GdPictureStatus.GenericError;
            _page = page;
            return GdPictureStatus.OK;
        }

        public float GetPageWidth() => _pageSizes[_page - 1].Width;

        public float GetPageHeight() => _pageSizes[_page - 1].Height;

        /// <summary>Returns the new image's id in GdPictureImaging, or 0 on failure.</summary>
        public int RenderPageToGdPictureImage(float dpi, bool renderFormFields)
        {
            try
            {
                var options = new RenderOptions(Dpi: (int)dpi, WithFormFill: renderFormFields);
                return GdPictureImaging.Add(Conversion.ToImage(_pdf, _page - 1, options: options));
            }
            catch (Exception)
            {
                return 0;
            }
        }

        public GdPictureStatus CloseDocument()
        {
            _pdf = null;
            _pageSizes = null;
            return GdPictureStatus.OK;
        }
    }
}
