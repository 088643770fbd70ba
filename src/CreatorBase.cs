using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;

namespace Microsoft.DeepZoomTools
{
    /// <summary>
    /// The output settings and the stream and directory events shared by the creators.
    /// </summary>
    public abstract class CreatorBase
    {
        private int tileSize;

        /// <summary>
        /// Initializes the settings every creator starts from.
        /// </summary>
        protected CreatorBase()
        {
            TileFormat = ImageFormat.AutoSelect;
            ImageQuality = 0.95;
            ServerFormat = ServerFormats.Default;
        }

        /// <summary>
        /// Raised for every input; a handler sets the stream to read it from instead of the file at its path.
        /// </summary>
        public event EventHandler<StreamEventArgs> InputNeeded;

        /// <summary>
        /// Raised after an input has been read and its stream closed.
        /// </summary>
        public event EventHandler<StreamEventArgs> InputCompleted;

        /// <summary>
        /// Raised for every output; a handler sets the stream to write it to instead of the file at its path.
        /// </summary>
        public event EventHandler<StreamEventArgs> OutputNeeded;

        /// <summary>
        /// Raised after an output has been written and its stream closed.
        /// </summary>
        public event EventHandler<StreamEventArgs> OutputCompleted;

        /// <summary>
        /// Raised for every folder the output needs; without a handler the folder is made on disk.
        /// </summary>
        public event EventHandler<DirectoryEventArgs> CreateDirectory;

        /// <summary>
        /// Gets or sets the tile size of the output.
        /// </summary>
        public virtual int TileSize
        {
            get { return tileSize; }
            set { tileSize = value; }
        }

        /// <summary>
        /// Gets or sets the format of the output tiles.
        /// </summary>
        public ImageFormat TileFormat { get; set; }

        /// <summary>
        /// Gets or sets the quality of the output tiles, from 0 to 1.
        /// </summary>
        public double ImageQuality { get; set; }

        /// <summary>
        /// Gets or sets the output layout.
        /// </summary>
        public ServerFormats ServerFormat { get; set; }

        /// <summary>
        /// Makes one image for each path, in order.
        /// </summary>
        public static ICollection<Image> StringsToImages(ICollection<string> paths)
        {
            List<Image> images = new List<Image>(paths.Count);
            foreach (string path in paths)
            {
                images.Add(new Image(path));
            }

            return images;
        }

        protected bool HasInputNeededHandler()
        {
            return InputNeeded != null;
        }

        protected bool HasInputCompletedHandler()
        {
            return InputCompleted != null;
        }

        protected bool HasOutputNeededHandler()
        {
            return OutputNeeded != null;
        }

        protected bool HasOutputCompletedHandler()
        {
            return OutputCompleted != null;
        }

        protected bool HasCreateDirectoryHandler()
        {
            return CreateDirectory != null;
        }

        protected void OnInputNeeded(StreamEventArgs e)
        {
            EventHandler<StreamEventArgs> handler = InputNeeded;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        protected void OnInputCompleted(StreamEventArgs e)
        {
            EventHandler<StreamEventArgs> handler = InputCompleted;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        protected void OnOutputNeeded(StreamEventArgs e)
        {
            EventHandler<StreamEventArgs> handler = OutputNeeded;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        protected void OnOutputCompleted(StreamEventArgs e)
        {
            EventHandler<StreamEventArgs> handler = OutputCompleted;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        /// <summary>
        /// Raises CreateDirectory; when nobody handles it the folder is made here, since the output is written into it.
        /// </summary>
        protected void OnCreateDirectory(DirectoryEventArgs e)
        {
            EventHandler<DirectoryEventArgs> handler = CreateDirectory;
            if (handler != null)
            {
                handler(this, e);
            }
            else
            {
                Directory.CreateDirectory(e.DirectoryName);
            }
        }

        /// <summary>
        /// Makes the tiles folder of the destination and its level folders 0 to maxLevel, and returns the tiles folder.
        /// </summary>
        protected string CreateDirectories(string destination, int maxLevel)
        {
            string tilesPath = Path.ChangeExtension(destination, null) + "_files";
            DirectoryEventArgs tilesArgs = new DirectoryEventArgs();
            tilesArgs.DirectoryName = tilesPath;
            OnCreateDirectory(tilesArgs);
            for (int level = 0; level <= maxLevel; level++)
            {
                DirectoryEventArgs levelArgs = new DirectoryEventArgs();
                levelArgs.DirectoryName = Path.Combine(tilesPath, level.ToString());
                OnCreateDirectory(levelArgs);
            }

            return tilesPath;
        }

        /// <summary>
        /// Saves a description through OutputNeeded when that has a handler, else to the destination file.
        /// </summary>
        internal void SaveDescription(XElement contents, string destination)
        {
            StreamEventArgs see = new StreamEventArgs(destination);
            see.MimeType = "application/xml";
            // The description is requested with compression when written through OutputNeeded;
            // the direct file save ignores this flag.
            see.Compress = true;
            if (HasOutputNeededHandler())
            {
                this.OnOutputNeeded(see);
                using (StreamWriter sw = new StreamWriter(see.Stream))
                {
                    contents.Save(sw, SaveOptions.None);
                    sw.Flush();
                }

                // The description is the last output, so its completion ends the progress.
                see.Progress = 1d;
                this.OnOutputCompleted(see);
            }
            else
            {
                contents.Save(destination, SaveOptions.None);
            }
        }
    }
}
