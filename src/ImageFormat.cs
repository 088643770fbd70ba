namespace Microsoft.DeepZoomTools
{
    /// <summary>
    /// The type of format of the output image.
    /// </summary>
    public enum ImageFormat
    {
        /// <summary>
        /// JPG format.
        /// </summary>
        Jpg,

        /// <summary>
        /// PNG format.
        /// </summary>
        Png,

        /// <summary>
        /// WDP format.
        /// </summary>
        Wdp,

        /// <summary>
        /// Select the format based on the input.
        /// </summary>
        AutoSelect,
    }
}
