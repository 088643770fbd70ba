using System;
using System.Windows;
using System.Windows.Media;

namespace Microsoft.DeepZoomTools
{
    /// <summary>
    /// Event args used to provide details about the input image that has just been output
    /// </summary>
    public class ImageInfoEventArgs : EventArgs
    {
        /// <summary>
        /// Set only by the internal constructor and exposed through getters, so handlers cannot
        /// change what they are told about the input.
        /// </summary>
        private string fileName;
        private Point dpi;
        private Point pixelSize;
        private PixelFormat imagePixelFormat;

        /// <summary>
        /// Gets the file URI or UNC path of the input image.
        /// </summary>
        public string FileName { get { return fileName; } }

        /// <summary>
        /// Gets the DPI of the input image.
        /// </summary>
        public Point Dpi { get { return dpi; } }

        /// <summary>
        /// Gets the pixel size of the input image.
        /// </summary>
        public Point PixelSize { get { return pixelSize; } }

        /// <summary>
        /// Gets the pixel format of the input image.
        /// </summary>
        public PixelFormat ImagePixelFormat { get { return imagePixelFormat; } }

        /// <summary>
        /// Stores the arguments as given, without copying or checking; a null path or a zero size
        /// reaches handlers unchanged.
        /// </summary>
        internal ImageInfoEventArgs(string imagePath, Point imageSize, Point imageDpi, PixelFormat imagePixelFormat)
        {
            this.fileName = imagePath;
            this.pixelSize = imageSize;
            this.dpi = imageDpi;
            this.imagePixelFormat = imagePixelFormat;
        }
    }
}
