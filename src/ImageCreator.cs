using System;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Xml.Linq;

namespace Microsoft.DeepZoomTools
{
    /// <summary>
    /// Converts a picture into a Deep Zoom image: a description and a pyramid of tiles.
    /// </summary>
    public class ImageCreator : CreatorBase
    {
        private const int DefaultTileSize = 256;

        private const int DefaultTileOverlap = 1;

        public ImageCreator()
        {
            TileSize = DefaultTileSize;
            TileOverlap = DefaultTileOverlap;
        }

        /// <summary>
        /// Raised with the details of the input picture once it is read.
        /// </summary>
        public event EventHandler<ImageInfoEventArgs> InputImageInfo;

        /// <summary>
        /// Raised with the details of the Deep Zoom image once it is written.
        /// </summary>
        public event EventHandler<OutputInfoEventArgs> OutputImageInfo;

        /// <summary>
        /// Gets or sets how many pixels a tile reaches further on each side that has a neighbour tile.
        /// </summary>
        public int TileOverlap { get; set; }

        /// <summary>
        /// Gets or sets whether the tiles keep the picture's metadata.
        /// </summary>
        public bool CopyMetadata { get; set; }

        /// <summary>
        /// Creates a Deep Zoom image from a picture.
        /// </summary>
        /// <param name="source">The input picture's file path.</param>
        /// <param name="destination">The output description's file path; the tiles go into the folder of the same name ending in _files.</param>
        public void Create(string source, string destination)
        {
            SmoothStreamingFile ssFile = null;
            if (ServerFormat == ServerFormats.SmoothStreaming)
            {
                // Hooked for this call only, so the next picture does not write into this package.
                ssFile = new SmoothStreamingFile(destination);
                this.OutputNeeded += ssFile.OutputNeeded;
                this.OutputCompleted += ssFile.OutputCompleted;
                this.CreateDirectory += ssFile.CreateDirectory;
            }

            BitmapTransformer bitmapTransformer = new BitmapTransformer();
            // Every level is drawn from the full-size source, so it stays decoded until CleanUp.
            bitmapTransformer.KeepImagesInCache = true;
            bitmapTransformer.StripingEnabled = false;
            if (HasInputNeededHandler())
                bitmapTransformer.InputNeeded += (o, e) => this.OnInputNeeded(e);
            if (HasInputCompletedHandler())
                bitmapTransformer.InputCompleted += (o, e) => this.OnInputCompleted(e);
            if (HasOutputNeededHandler())
                bitmapTransformer.OutputNeeded += (o, e) => this.OnOutputNeeded(e);
            if (HasOutputCompletedHandler())
                bitmapTransformer.OutputCompleted += (o, e) => this.OnOutputCompleted(e);

            bitmapTransformer.AddInput(source);
            BitmapFrame frame = bitmapTransformer.GetInput(source);
            int width = frame.PixelWidth;
            int height = frame.PixelHeight;
            if (InputImageInfo != null)
                InputImageInfo(this, new ImageInfoEventArgs(source, new Point(width, height), new Point(frame.DpiX, frame.DpiY), frame.Format));

            ImageFormat format = TileFormat;
            if (format == ImageFormat.AutoSelect)
            {
                format = bitmapTransformer.IsOpaque(source) ? ImageFormat.Jpg : ImageFormat.Png;
            }

            string fileSuffix = "." + format.ToString().ToLowerInvariant();

            // Computed as CollectionCreator computes it from the description's Size, so that it
            // finds every level where this writes it.
            int maxLevel = (int)Math.Ceiling(Math.Log(Math.Max(width, height), 2));
            string destSubpathLevel = CreateDirectories(destination, maxLevel) + Path.DirectorySeparatorChar;
            int numTiles = 0;
            for (int level = 0; level <= maxLevel; level++)
            {
                double inverseScale = Math.Pow(2, (maxLevel - level));
                int levelWidth = (int)Math.Ceiling(width / inverseScale);
                int levelHeight = (int)Math.Ceiling(height / inverseScale);

                // Source pixels per level pixel; the rounding up of the level size makes it differ
                // slightly from inverseScale.
                double sourceScaleX = (double)width / levelWidth;
                double sourceScaleY = (double)height / levelHeight;
                for (int row = 0; row * TileSize < levelHeight; row++)
                {
                    for (int column = 0; column * TileSize < levelWidth; column++)
                    {
                        int x = Math.Max(column * TileSize - TileOverlap, 0);
                        int y = Math.Max(row * TileSize - TileOverlap, 0);
                        int tileWidth = Math.Min((column + 1) * TileSize + TileOverlap, levelWidth) - x;
                        int tileHeight = Math.Min((row + 1) * TileSize + TileOverlap, levelHeight) - y;
                        string levelOutput = destSubpathLevel + level + Path.DirectorySeparatorChar + column + "_" + row + fileSuffix;

                        bitmapTransformer.AddOutput(levelOutput, tileWidth, tileHeight, ImageQuality, format, Colors.Transparent, CopyMetadata);
                        bitmapTransformer.AddTransformation(source, levelOutput,
                            new Rect(x * sourceScaleX, y * sourceScaleY, tileWidth * sourceScaleX, tileHeight * sourceScaleY),
                            new Rect(0, 0, tileWidth, tileHeight));
                        numTiles++;
                    }
                }

                bitmapTransformer.Execute();
            }

            bitmapTransformer.CleanUp();

            if (ssFile != null)
            {
                ssFile.Close();
            }

            XElement contents = new XElement(DZTCommon.DeepZoomNamespace + "Image",
                new XAttribute("TileSize", TileSize),
                new XAttribute("Overlap", TileOverlap),
                new XAttribute("Format", format.ToString().ToLowerInvariant()),
                new XAttribute("ServerFormat", ServerFormat.ToString()),
                new XElement(DZTCommon.DeepZoomNamespace + "Size",
                    new XAttribute("Width", width),
                    new XAttribute("Height", height)));
            SaveDescription(contents, destination);

            if (ssFile != null)
            {
                this.OutputNeeded -= ssFile.OutputNeeded;
                this.OutputCompleted -= ssFile.OutputCompleted;
                this.CreateDirectory -= ssFile.CreateDirectory;
            }

            if (OutputImageInfo != null)
                OutputImageInfo(this, new OutputInfoEventArgs(destination, new Point(width, height),
                    new Point(BitmapTransformer.OutputDpi, BitmapTransformer.OutputDpi), BitmapTransformer.OutputPixelFormat,
                    format, maxLevel, numTiles));
        }
    }
}
