using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Permissions;
using System.Windows;
using System.Windows.Media;
using System.Xml.Linq;
using System.Collections;

namespace Microsoft.DeepZoomTools
{
    /// <summary>
    /// Performs a set of multi-resolution images creation given a set of input image files.
    /// </summary>
    public class CollectionCreator : CreatorBase
    {
        private const int DefaultTileSize = 256;

        /// <summary>
        /// Max tile size.
        /// </summary>
        public const int MaxTileSize = 1024;

        /// <summary>
        /// Min Tile size.
        /// </summary>
        public const int MinTileSize = 64;

        private const int DefaultMaxLevel = 7;

        private int maxLevel;

        public CollectionCreator()
        {
            TileSize = DefaultTileSize;
            maxLevel = DefaultMaxLevel;
            ConversionImageQuality = 0.95;
            ConversionTileFormat = ImageFormat.AutoSelect;
            ConversionTileOverlap = 1;
            ConversionTileSize = DefaultTileSize;
            ConversionCopyMetadata = false;
        }

        /// <summary>
        /// Gets or sets the maximum level.
        /// </summary>
        public int MaxLevel
        {
            get { return maxLevel; }
            set
            {
                if (value < 0)
                {
                    throw new ArgumentOutOfRangeException("value", "MaxLevel must be between 0 and log 2 of the TileSize.");
                }

                maxLevel = value;
            }
        }

        /// <summary>
        /// Gets or sets the quality, from 0 to 1, of the pictures converted to Deep Zoom images.
        /// </summary>
        public double ConversionImageQuality { get; set; }

        /// <summary>
        /// Gets or sets the tile format of the pictures converted to Deep Zoom images.
        /// </summary>
        public ImageFormat ConversionTileFormat { get; set; }

        /// <summary>
        /// Gets or sets the tile overlap of the pictures converted to Deep Zoom images.
        /// </summary>
        public int ConversionTileOverlap { get; set; }

        /// <summary>
        /// Gets or sets the tile size of the pictures converted to Deep Zoom images.
        /// </summary>
        public int ConversionTileSize { get; set; }

        /// <summary>
        /// Gets or sets whether the converted pictures' tiles keep the pictures' metadata.
        /// </summary>
        public bool ConversionCopyMetadata { get; set; }

        /// <summary>
        /// Gets or sets the tile size for all input and output images. Must be a power of 2 value.
        /// </summary>
        public override int TileSize
        {
            get
            {
                return base.TileSize;
            }
            set
            {
                if (value < 1 || (value & (value - 1)) != 0)
                {
                    throw new ArgumentOutOfRangeException("value", "TileSize must be a power of 2 value.");
                }

                if (value > MaxTileSize || value < MinTileSize)
                {
                    throw new ArgumentOutOfRangeException("value", "TileSize must be between " + MinTileSize.ToString() + " and " + MaxTileSize.ToString() + ".");
                }

                base.TileSize = value;
            }
        }

        /// <summary>
        /// Creates a multi-resolution image collection from the given set of input image files.
        /// </summary>
        /// <param name="images">The input image source file paths. Must either be a URI or a UNC path. For URIs a file prefix must be used.</param>
        /// <param name="destination">The output source path. Must either be a URI or a UNC path. For URIs a file prefix must be used.</param>
        [FileIOPermissionAttribute(SecurityAction.LinkDemand)]

        public void Create(ICollection<Image> images, string destination)
        {

            // Each image adds an equal share of the progress; an empty collection divides by zero
            // and yields positive infinity instead of throwing.
            var progressIncrement = 1.0 / images.Count;
            double progress = 0;

            ImageFormat format = TileFormat;

            // MaxLevel must not exceed log2(TileSize), since a collection tile at MaxLevel holds
            // 2^MaxLevel level-zero pixels across; with TileSize 256 the limit is 8. This check is
            // needed because the MaxLevel setter only rejects negative values.
            if (maxLevel > Math.Log(TileSize, 2)) { throw new InvalidOperationException("MaxLevel must be between 0 and log 2 of the TileSize."); }

            Uri uriDest;
            string destPath;
            try
            {
                // Convert the destination path to an absolute local path and then to a uri.
                destination = Path.GetFullPath(destination);
                UriBuilder uriBuilder = new UriBuilder("file", String.Empty, 0, destination);
                uriDest = uriBuilder.Uri;
                // Converted images go into a sibling folder named after the destination without
                // its extension; for example, out.xml gives out_images.
                destPath = Path.ChangeExtension(destination, null) + "_images";
            }
            catch (Exception)
            {
                throw new ArgumentException("Invalid parameter destination: " + destination);
            }

            // 1. Create the images which are not already deepzoom images (.dzi)

            // get the output settings for the image creator from the collection creator.
            ImageCreator imageCreator = new ImageCreator();
            imageCreator.ImageQuality = ConversionImageQuality;
            imageCreator.TileFormat = ConversionTileFormat;
            imageCreator.TileOverlap = ConversionTileOverlap;
            imageCreator.TileSize = ConversionTileSize;
            imageCreator.CopyMetadata = ConversionCopyMetadata;
            imageCreator.ServerFormat = ServerFormat;

            SmoothStreamingFile ssFile = null;

            // In SmoothStreaming mode the streaming file handlers take over output and directory
            // events later, so the caller's handlers are not forwarded to the image creator.
            if (ServerFormat != ServerFormats.SmoothStreaming)
            {
                if (HasOutputNeededHandler())
                    imageCreator.OutputNeeded += (o, e) => this.OnOutputNeeded(e);
                if (HasCreateDirectoryHandler())
                    imageCreator.CreateDirectory += (o, e) => this.OnCreateDirectory(e);
            }

            bool directoryCreated = false;
            // Pictures of the same name from different folders, or with different extensions,
            // would otherwise be converted into one description and the last would overwrite the rest.
            HashSet<string> convertedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (Image image in images)
            {
                // See if the image is already in Deep Zoom Image format (.dzi)
                if (Path.GetExtension(image.Path) != ".dzi" &&
                    Path.GetExtension(image.Path) != ".xml" &&
                    Path.GetExtension(image.Path) != ".ism")
                {
                    // Raise the create directory event once for the converted images
                    if(!directoryCreated)
                    {
                        DirectoryEventArgs directoryArgs = new DirectoryEventArgs();
                        directoryArgs.DirectoryName = destPath;
                        OnCreateDirectory(directoryArgs);
                        directoryCreated = true;
                    }
                    string path = Path.ChangeExtension(Path.Combine(destPath, Path.GetFileName(image.Path)), ".XML");
                    for (int copy = 2; !convertedPaths.Add(path); copy++)
                    {
                        path = Path.Combine(destPath, Path.GetFileNameWithoutExtension(image.Path) + "_" + copy + ".XML");
                    }
                    imageCreator.Create(image.Path, path);

                    // The image now points at its generated .XML description, so the second pass
                    // reads every item as a tiled image.
                    image.Path = path;
                }
                else
                {
                    Uri uri = new Uri(image.Path, UriKind.RelativeOrAbsolute);
                    if (!uri.IsAbsoluteUri)
                    {
                        // Relative paths are made absolute so MakeRelativeUri against the absolute
                        // destination URI works later.
                        image.Path = Path.GetFullPath(image.Path);
                    }
                }
            }

            imageCreator = null;

            // 2. Create the tiles for the collection

            // Counts the items added to the collection
            uint numTiles = 0;
            BitmapTransformer bitmapTransformer = new BitmapTransformer();
            bitmapTransformer.KeepImagesInCache = false;
            bitmapTransformer.StripingEnabled = false;

            if (ServerFormat == ServerFormats.SmoothStreaming)
            {
                // Create .ISM file if the server format is set to SmoothStreaming
                ssFile = new SmoothStreamingFile(destination);
                this.InputNeeded += SmoothStreamingFile.InputNeeded;
                this.InputCompleted += SmoothStreamingFile.InputCompleted;
                this.OutputNeeded += ssFile.OutputNeeded;
                this.OutputCompleted += ssFile.OutputCompleted;
                this.CreateDirectory += ssFile.CreateDirectory;
            }

            if (HasInputNeededHandler())
                bitmapTransformer.InputNeeded += (o, e) => this.OnInputNeeded(e);
            if (HasInputCompletedHandler())
                bitmapTransformer.InputCompleted += (o, e) => this.OnInputCompleted(e);
            if (HasOutputNeededHandler())
                bitmapTransformer.OutputNeeded += (o, e) => this.OnOutputNeeded(e);
            if (HasOutputCompletedHandler())
                bitmapTransformer.OutputCompleted += (o, e) =>
                    {
                        e.Progress = progress;
                        this.OnOutputCompleted(e);
                    };

            // This is the width, in level-zero pixels, of one item's slot at MaxLevel; with
            // MaxLevel 7 it is 128.
            int outputTileSizeInLevelZeroTiles = (int)Math.Pow(2, MaxLevel);

            // create the collection images
            if (String.IsNullOrEmpty(Path.GetExtension(destination)))
            {
                destination = Path.ChangeExtension(destination, ".xml");
            }
            string destSubpath = CreateDirectories(destination, MaxLevel);
            string destSubpathLevel = destSubpath + Path.DirectorySeparatorChar;
            List<XElement> xmlItems = new List<XElement>();

            int[] dzWidths = new int[images.Count];
            int[] dzHeights = new int[images.Count];
            int[] dzTileSizes = new int[images.Count];
            string[] dziFormats = new string[images.Count];

            String dziImageSource;

            foreach (Image image in images)
            {
                Uri uriSource = new Uri(image.Path, UriKind.RelativeOrAbsolute);

                // Create stream the handler 
                StreamEventArgs se = new StreamEventArgs(uriSource.ToString());
                se.MimeType = "application/xml";

                XElement dzi;

                if (HasInputNeededHandler())
                {
                    this.OnInputNeeded(se);

                    using (StreamReader sr = new StreamReader(se.Stream))
                    {
                        dzi = XElement.Load(sr);
                    }
                }
                else
                {
                    dzi = XElement.Load(uriSource.ToString());
                }

                if (HasInputCompletedHandler())
                    this.OnInputCompleted(se);

                var maybeDz2 = dzi.GetDefaultNamespace();
                // find the DZ2 namespace if it exists.
                if (!DZTCommon.VerifyDZNamespace(maybeDz2))
                {
                    throw new InvalidDataException("DeepZoom image is corrupt: " + image.Path);
                }

                // and format.
                string dz2Format = (string)dzi.Attribute("Format");
                // Only non-jpg inputs are checked for transparency; one non-opaque level-zero tile
                // switches the whole collection to Png.
                if (format == ImageFormat.AutoSelect && dz2Format.ToLowerInvariant() != "jpg")  // jpg cannot be transparent, so it is always opaque.
                {
                    string dziImage = Path.ChangeExtension(image.Path, null) + "_files" + Path.DirectorySeparatorChar + "0" + Path.DirectorySeparatorChar + "0_0." + dz2Format;
                    bitmapTransformer.AddInput(dziImage);
                    if (!bitmapTransformer.IsOpaque(dziImage))
                    {
                        format = ImageFormat.Png;
                    }
                }

                // add the tileSize
                int dz2TileSize = (int)dzi.Attribute("TileSize");
                int width = 0;
                int height = 0;

                // If several Size elements are present, the last one wins; if none is present,
                // width and height stay 0.
                foreach (XElement element in dzi.Elements(maybeDz2 + "Size"))
                {
                    width = (int)element.Attribute("Width");
                    height = (int)element.Attribute("Height");
                }
                dzi = null; // free memory

                // check for input failure.
                if (width > dz2TileSize || height > dz2TileSize)
                {
                    // An input larger than its own tile needs its tile size to be at least the
                    // slot size, or its level tiles could not be copied from a single 0_0 tile.
                    if (dz2TileSize < outputTileSizeInLevelZeroTiles)
                    {
                        throw new ArgumentException("Can't add to collection because it is tiled smaller than the collection: " + image.Path);
                    }
                }

                XElement size = new XElement(DZTCommon.DeepZoomNamespace + "Size",
                        new XAttribute("Width", width),
                        new XAttribute("Height", height));

                XElement xmlItem;
                Uri uriRelative = uriDest.MakeRelativeUri(uriSource);

                dziImageSource = uriRelative.ToString();

                if (ServerFormat == ServerFormats.SmoothStreaming)
                {
                    //
                    // change to an .ism file in the output xml
                    //

                    if (uriRelative.IsAbsoluteUri)
                    {
                        dziImageSource = Path.ChangeExtension(dziImageSource, ".ism") + "/Manifest";
                    }
                    else
                    {
                        dziImageSource = @"../" + Path.ChangeExtension(dziImageSource, ".ism") + "/Manifest";
                    }
                }

                xmlItem = new XElement(DZTCommon.DeepZoomNamespace + "I",
                                        new XAttribute("Id", numTiles),
                                        new XAttribute("N", numTiles),
                                        new XAttribute("Source", dziImageSource),
                                        size);
                if (image.ViewportWidth > 0)
                {
                    XElement viewport = new XElement(DZTCommon.DeepZoomNamespace + "Viewport",
                            new XAttribute("Width", image.ViewportWidth),
                            new XAttribute("X", image.ViewportOrigin.X),
                            new XAttribute("Y", image.ViewportOrigin.Y));
                    xmlItem.Add(viewport);

                }
                xmlItems.Add(xmlItem);
                // numTiles is still the running item index here, so these arrays line up with the
                // order of the images collection.
                dzWidths[numTiles] = width;
                dzHeights[numTiles] = height;
                dziFormats[numTiles] = dz2Format;
                dzTileSizes[numTiles] = dz2TileSize;
                numTiles++;
            }

            // If no input forced Png, AutoSelect resolves to Jpg for both the tile suffix and the
            // Format attribute.
            if (format == ImageFormat.AutoSelect) format = ImageFormat.Jpg;


            string fileSuffix = "." + format.ToString().ToLowerInvariant();

            var originalNumTiles = numTiles;

            // This gives the side of the smallest square grid, in a power of two, that holds every
            // item; 5 images give ceil(log4 5)=2, so a 4x4 grid.
            int numberOfTilesPerLevel = (int)Math.Pow(2, Math.Ceiling(Math.Log(images.Count, 4)));
            for (int level = 0; level <= this.maxLevel; level++)
            {
                int scale = (int)Math.Pow(2, level);
                for (uint i = 0; i < numberOfTilesPerLevel; i++)
                {
                    for (uint j = 0; j < numberOfTilesPerLevel; j++)
                    {
                        // Each item occupies a scale-by-scale pixel cell; at level 3, item column
                        // 40 sits at x = 320 % 256 = 64 inside collection tile 1.
                        int x = scale * (int)j % TileSize;
                        int y = scale * (int)i % TileSize;
                        int xTile = scale * (int)j / TileSize;
                        int yTile = scale * (int)i / TileSize;

                        string levelOutput = destSubpathLevel + level + Path.DirectorySeparatorChar + xTile + "_" + yTile + fileSuffix;

                        // Items are placed in Morton (Z-order) sequence, so grid cell (j,i) maps
                        // to item index XYToMorton(j,i); cells past the item count stay empty.
                        numTiles = (uint)DZTCommon.XYToMorton(j, i);
                        if (numTiles < images.Count)
                        {
                            // The item's own top level is ceil(log2 of its larger side); it is
                            // capped at MaxLevel because deeper item levels have no collection
                            // tiles.
                            int maxDziLevel = (int)Math.Ceiling(Math.Log(Math.Max(
                                dzWidths[numTiles],
                                dzHeights[numTiles]), 2));
                            int maxValidLevel = Math.Min(maxDziLevel, MaxLevel);

                            if (level <= maxValidLevel)
                            {
                                Image image = images.ElementAt((int)numTiles);

                                string Level0Path = Path.DirectorySeparatorChar.ToString() + "0_0." + dziFormats[numTiles];
                                string input = Path.ChangeExtension(image.Path, null) + "_files" + Path.DirectorySeparatorChar +
                                    level + Level0Path;
                                
                                // This is the shrink factor from full size to this level; a 1000px
                                // width at maxDziLevel 10 and level 7 gives ceil(1000/8)=125 px.
                                double inverseScale = Math.Pow(2, (maxDziLevel - level));
                                double dzWidthCurrentLevel = Math.Ceiling(dzWidths[numTiles] / inverseScale);
                                double dzHeightCurrentLevel = Math.Ceiling(dzHeights[numTiles] / inverseScale);
                                Rect input_roi = new Rect(0, 0, dzWidthCurrentLevel, dzHeightCurrentLevel);
                                Rect output_roi = new Rect(x, y, dzWidthCurrentLevel, dzHeightCurrentLevel);

                                bitmapTransformer.AddInput(input);
                                bitmapTransformer.AddOutput(levelOutput, TileSize, TileSize, ImageQuality, format, Colors.Transparent, false);
                                bitmapTransformer.AddTransformation(input, levelOutput, input_roi, output_roi);

                                // Progress is spread over the levels each item contributes to and
                                // is clamped to 1 against rounding.
                                progress += (progressIncrement/(maxValidLevel + 1));
                                if (progress > 1d)
                                    progress = 1d;
                            }
                        }

                        // close this output after we process all the inputs in this tile
                        if(x + scale == TileSize && y + scale ==TileSize)
                        {
                            bitmapTransformer.CloseOutput(levelOutput);
                        }
                    }
                }
                // execute the bitmap transform for each level
                bitmapTransformer.Execute();
            }
            bitmapTransformer.CleanUp();
            bitmapTransformer = null; // memory free

            if (ServerFormat == ServerFormats.SmoothStreaming)
            {
                ssFile.Close();
            }

            System.GC.Collect(2);
            System.GC.Collect(2);

            // save the collection
            XElement contents = new XElement(DZTCommon.DeepZoomNamespace + "Collection",

            new XAttribute("MaxLevel", MaxLevel),
            new XAttribute("TileSize", TileSize),
            new XAttribute("Format", format.ToString().ToLowerInvariant()),
            new XAttribute("NextItemId", originalNumTiles),
            new XAttribute("ServerFormat", ServerFormat.ToString()),
                new XElement(DZTCommon.DeepZoomNamespace + "Items", xmlItems));

            SaveDescription(contents, destination);

            if (ServerFormat == ServerFormats.SmoothStreaming)
            {
                // The package is finished, so a later Create must not reach it.
                this.InputNeeded -= SmoothStreamingFile.InputNeeded;
                this.InputCompleted -= SmoothStreamingFile.InputCompleted;
                this.OutputNeeded -= ssFile.OutputNeeded;
                this.OutputCompleted -= ssFile.OutputCompleted;
                this.CreateDirectory -= ssFile.CreateDirectory;
            }

            System.GC.Collect(2);
            System.GC.Collect(2);
        }

        /// <summary>
        /// Creates a multi-resolution image collection from the given set of input image files.
        /// </summary>
        /// <param name="images">The input image source file paths. Must either be a URI or a UNC path. For URIs a file prefix must be used.</param>
        /// <param name="destination">The output source path. Must either be a URI or a UNC path. For URIs a file prefix must be used.</param>
        [FileIOPermissionAttribute(SecurityAction.LinkDemand)]
        public void Create(ICollection<string> images, string destination)
        {
            Create(CreatorBase.StringsToImages(images), destination);
        }
    }
}
