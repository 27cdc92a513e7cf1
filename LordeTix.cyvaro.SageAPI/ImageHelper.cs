/*
 * Converts image bytes to a new size and encoding with System.Drawing, working on byte arrays
 * rather than files. Each bool method decodes the input from a memory stream, renders a new image,
 * encodes it in the requested ImageFormat and hands the bytes back through an out parameter,
 * logging and returning false on any exception. The filename overload of GetImageThumbNail ties
 * the pieces together: IsImage gates on the extension, GetImageFormat picks the encoder from the
 * same extension, and ImageResize does the scaling.
 */
using System;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;

namespace LordeTix.cyvaro.SageAPI
{
    class ImageHelper
    {

        /// <summary>
        /// Stretches the image to exactly width by height without keeping the aspect ratio, so a
        /// 160×80 source becomes an 80×80 image squeezed to half its width. outputData stays null
        /// whenever false is returned.
        /// </summary>
        static public bool ImageResize(byte[] inputData, out byte[] outputData, int width, int height, ImageFormat format)
        {
            outputData = null;
            try
            {
                using (Image image = Image.FromStream(new MemoryStream(inputData)))
                {
                    var destRect = new Rectangle(0, 0, width, height);
                    using (var destImage = new Bitmap(width, height))
                    {
                        // Copying the source DPI keeps the saved resolution equal to the source's
                        // instead of the bitmap default.
                        destImage.SetResolution(image.HorizontalResolution, image.VerticalResolution);

                        using (var graphics = Graphics.FromImage(destImage))
                        {
                            graphics.CompositingQuality = CompositingQuality.HighQuality;
                            graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                            graphics.SmoothingMode = SmoothingMode.HighQuality;
                            graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
                            // SourceCopy overwrites destination pixels, alpha included, instead of
                            // blending them with what the bitmap already holds.
                            graphics.CompositingMode = CompositingMode.SourceCopy;

                            graphics.DrawImage(image, 0, 0, width, height);

                            using (var wrapMode = new ImageAttributes())
                            {
                                // TileFlipXY mirrors the source past its edges while sampling, so
                                // bicubic filtering at the borders reads mirrored pixels rather
                                // than transparent ones, which avoids a faint halo along the
                                // edges.
                                wrapMode.SetWrapMode(WrapMode.TileFlipXY);
                                graphics.DrawImage(image, destRect, 0, 0, image.Width, image.Height, GraphicsUnit.Pixel, wrapMode);
                            }
                            using (var ms = new System.IO.MemoryStream())
                            {
                                // Encoding happens inside the usings; returning from there still
                                // disposes the stream, graphics, bitmap and source image.
                                destImage.Save(ms, format);
                                outputData = ms.ToArray();
                                return true;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Unreadable bytes, or a zero or negative size that the Bitmap constructor
                // rejects, end up here and lead to false.
                TraceLog.LogException(ex);
            }
            return false;
        }

        /// <summary>
        /// GetThumbnailImage requires an abort callback; returning false means thumbnail creation
        /// is never asked to stop.
        /// </summary>
        static public bool ThumbnailCallback()
        {
            return false;
        }

        /// <summary>
        /// Same contract as ImageResize, but GDI+ builds the thumbnail, and for sources with an
        /// embedded thumbnail it may scale that instead of the full image.
        /// </summary>
        static public bool GetImageThumbNail(byte[] inputData, out byte[] outputData, int width, int height, ImageFormat format)
        {
            outputData = null;
            try
            {
                using (Image image = Image.FromStream(new MemoryStream(inputData)))
                {
                    Image.GetThumbnailImageAbort dummy = new Image.GetThumbnailImageAbort(ThumbnailCallback);
                    using (Image thumbnail = image.GetThumbnailImage(width, height, dummy, IntPtr.Zero))
                    {
                        if (thumbnail != null)
                        {
                            using (var ms = new System.IO.MemoryStream())
                            {
                                thumbnail.Save(ms, format);
                                outputData = ms.ToArray();
                                return true;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                TraceLog.LogException(ex);
            }
            return false;
        }

        /// <summary>
        /// Falls back to the untouched input when the name has no known image extension or resizing
        /// fails. Callers therefore always get bytes back, never null unless they passed null.
        /// </summary>
        static public byte[] GetImageThumbNail(byte[] inputData, string filename, int width = MyConstants.Image_ThumbnailWidth, int height = MyConstants.Image_ThumbnailHeight)
        {
            // Only extensions listed in IsImage reach the resizer, so GetImageFormat returns a
            // non-null format here.
            if (IsImage(filename))
            {
                ImageFormat format = GetImageFormat(filename);
                byte[] outputData;
                // This overload scales with ImageResize, not with the GetThumbnailImage path of
                // the other overload; with the default 80×80 every image comes out square.
                if (ImageResize(inputData, out outputData, width, height, format))
                {
                    return outputData;
                }
            }
            return inputData;
        }

        static public bool IsImage(string filename)
        {
            // The extension is taken without its dot and lowercased, so "Scan.TIFF" yields "tiff"
            // and matches; a name without an extension yields an empty string and returns false.
            string ext = System.IO.Path.GetExtension(StaticConvert.AsString(filename)).TrimStart('.').ToLower();

            switch (ext)
            {
                case "bmp":
                case "jpg":
                case "jpe":
                case "png":
                case "tif":
                case "gif":
                case "jpeg":
                case "tiff":
                    return true;
            }
            return false;

        }

        /// <summary>
        /// Must stay in step with IsImage: every extension accepted there has a case here, and
        /// anything else returns null.
        /// </summary>
        static public ImageFormat GetImageFormat(string filename)
        {
            string ext = System.IO.Path.GetExtension(StaticConvert.AsString(filename)).TrimStart('.').ToLower();

            switch (ext)
            {
                case "bmp":
                    return ImageFormat.Bmp;
                case "jpg":
                case "jpe":
                case "jpeg":
                    return ImageFormat.Jpeg;
                case "png":
                    return ImageFormat.Png;
                case "tif":
                case "tiff":
                    return ImageFormat.Tiff;
                case "gif":
                    return ImageFormat.Gif;
            }
            return null;

        }

    }
}
