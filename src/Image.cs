using System.Windows;

namespace Microsoft.DeepZoomTools
{
    /// <summary>
    /// An input of a collection: a picture or a Deep Zoom image description, and where the item is viewed.
    /// </summary>
    public class Image
    {
        /// <summary>
        /// Initializes the item for the given path.
        /// </summary>
        public Image(string path)
        {
            Path = path;
        }

        /// <summary>
        /// Gets or sets the file URI or UNC path of the input; a converted picture points at its description.
        /// </summary>
        public string Path { get; set; }

        /// <summary>
        /// Gets or sets the width of the item's viewport; the viewport is written only when it is above 0.
        /// </summary>
        public double ViewportWidth { get; set; }

        /// <summary>
        /// Gets or sets the origin of the item's viewport.
        /// </summary>
        public Point ViewportOrigin { get; set; }
    }
}
