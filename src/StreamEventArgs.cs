using System;
using System.IO;

namespace Microsoft.DeepZoomTools
{
    /// <summary>
    /// Event args used to hand a stream for an input or output to the creator instead of the file at its path.
    /// </summary>
    public class StreamEventArgs : EventArgs
    {
        private string uri;

        /// <summary>
        /// Initializes the args for the given path or file URI.
        /// </summary>
        public StreamEventArgs(string uri)
        {
            this.uri = uri;
        }

        /// <summary>
        /// Gets the file URI or UNC path of the input or output.
        /// </summary>
        public string Uri { get { return uri; } }

        /// <summary>
        /// Gets or sets the stream to read or write; a handler of InputNeeded or OutputNeeded sets it,
        /// and the creator closes it when done.
        /// </summary>
        public Stream Stream { get; set; }

        /// <summary>
        /// Gets or sets the MIME type of the content.
        /// </summary>
        public string MimeType { get; set; }

        /// <summary>
        /// Gets or sets whether the content may be stored compressed.
        /// </summary>
        public bool Compress { get; set; }

        /// <summary>
        /// Gets or sets the overall progress, from 0 to 1, when an output completes.
        /// </summary>
        public double Progress { get; set; }
    }
}
