using System;
using System.Windows;
using System.Windows.Media;
namespace Microsoft.DeepZoomTools
{
    /// <summary>
    /// Event args used to provide details about the image that has just been output
    /// </summary>
    public class OutputInfoEventArgs : EventArgs
    {
        /// <summary>
        /// All fields are set once by the internal constructor and have only getters, so handlers
        /// receive a read-only snapshot of the finished output.
        /// </summary>
        private string fileName;
        /// <summary>
        /// Point is used as a pair of numbers here: X holds the horizontal value and Y the vertical
        /// one, for both DPI and pixel size.
        /// </summary>
        private Point dpi;
        private Point pixelSize;
        private PixelFormat imagePixelFormat;
        private ImageFormat imageFormat;
        private int maxLevel;
        private int numTiles;

        /// <summary>
        /// Gets the file UNC or URI path of the output image.
        /// </summary>
        public string FileName { get { return fileName; } }

        /// <summary>
        /// Gets the DPI of the output image.
        /// </summary>
        public Point Dpi { get { return dpi; } }

        /// <summary>
        /// Gets the pixel size of the output image.
        /// </summary>
        public Point PixelSize { get { return pixelSize; } }

        /// <summary>
        /// Gets the pixel format of the output image.
        /// </summary>
        public PixelFormat ImagePixelFormat { get { return imagePixelFormat; } }

        /// <summary>
        /// Gets the format of the output image.
        /// </summary>
        public ImageFormat Format { get { return imageFormat; } }

        /// <summary>
        /// Gets the output image's max level
        /// </summary>
        public int MaxLevel { get { return maxLevel; } }

        /// <summary>
        /// Gets the total number of tiles
        /// </summary>
        public int NumTiles { get { return numTiles; } }

        /// <summary>
        /// Stores the arguments as given, without copying or validation; the properties hand back
        /// these same values, so a null path or a zero size passes through unchanged.
        /// </summary>
        internal OutputInfoEventArgs(string imagePath, Point imageSize, Point imageDpi, PixelFormat imagePixelFormat, ImageFormat imageFormat, int imageMaxLevel, int outputNumTiles)
        {
            this.fileName = imagePath;
            this.pixelSize = imageSize;
            this.dpi = imageDpi;
            this.imagePixelFormat = imagePixelFormat;
            this.imageFormat = imageFormat;
            this.maxLevel = imageMaxLevel;
            this.numTiles = outputNumTiles;
        }
    }
}
