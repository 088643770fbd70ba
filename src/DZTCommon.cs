using System.Xml.Linq;

namespace Microsoft.DeepZoomTools
{
    /// <summary>
    /// Helpers shared by the creators.
    /// </summary>
    internal static class DZTCommon
    {
        /// <summary>
        /// The namespace of every description that is written.
        /// </summary>
        internal static readonly XNamespace DeepZoomNamespace = "http://schemas.microsoft.com/deepzoom/2009";

        /// <summary>
        /// Older descriptions carry this namespace and are still read.
        /// </summary>
        private static readonly XNamespace DeepZoom2008Namespace = "http://schemas.microsoft.com/deepzoom/2008";

        /// <summary>
        /// Returns whether the namespace is one of a Deep Zoom description.
        /// </summary>
        internal static bool VerifyDZNamespace(XNamespace ns)
        {
            return ns == DeepZoomNamespace || ns == DeepZoom2008Namespace;
        }

        /// <summary>
        /// Returns the Z-order index of a cell: bit k of x becomes bit 2k and bit k of y bit 2k+1.
        /// </summary>
        internal static ulong XYToMorton(uint x, uint y)
        {
            ulong morton = 0;
            for (int bit = 0; bit < 32; bit++)
            {
                morton |= (ulong)((x >> bit) & 1) << (2 * bit);
                morton |= (ulong)((y >> bit) & 1) << (2 * bit + 1);
            }

            return morton;
        }
    }
}
