/*
 * Chooses how created output is stored: as default files or as a Smooth Streaming package.
 */
namespace Microsoft.DeepZoomTools
{
    public enum ServerFormats
    {
        Default,

        /// <summary>
        /// Collection items then point their Source at an .ism file's Manifest.
        /// </summary>
        SmoothStreaming,

    }
}
