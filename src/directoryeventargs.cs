using System;

namespace Microsoft.DeepZoomTools
{
    /// <summary>
    /// Event args used to provide the directory name of a newly created directory.
    /// </summary>
    public class DirectoryEventArgs : EventArgs
    {
        /// <summary>
        /// Gets or sets the newly created directory.
        /// </summary>
        public string DirectoryName { get; set; }
    }
}
