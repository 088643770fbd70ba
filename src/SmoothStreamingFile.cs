using System;
using System.IO;
using System.IO.Compression;

namespace Microsoft.DeepZoomTools
{
    /// <summary>
    /// Packs the tiles of one image or one collection into an .ism file, a zip archive beside the
    /// description, for ServerFormats.SmoothStreaming; the description stays a plain file.
    /// </summary>
    internal class SmoothStreamingFile
    {
        private const string TilesSuffix = "_files";

        private ZipArchive package;

        /// <summary>
        /// Creates the package of the destination, with its extension changed to .ism.
        /// </summary>
        public SmoothStreamingFile(string destination)
        {
            package = new ZipArchive(File.Create(Path.ChangeExtension(destination, ".ism")), ZipArchiveMode.Create);
        }

        /// <summary>
        /// Gives a tile a memory stream, to be packed when it completes, and any other output the file at its path.
        /// </summary>
        public void OutputNeeded(object sender, StreamEventArgs e)
        {
            string path = LocalPath(e.Uri);
            if (TilesFolder(path) != null)
            {
                e.Stream = new MemoryStream();
            }
            else
            {
                e.Stream = File.Create(path);
            }
        }

        /// <summary>
        /// Packs a written tile.
        /// </summary>
        public void OutputCompleted(object sender, StreamEventArgs e)
        {
            string path = LocalPath(e.Uri);
            string tilesFolder = TilesFolder(path);
            if (tilesFolder != null)
            {
                // The writer has closed the memory stream, which still hands out its bytes.
                byte[] tile = ((MemoryStream)e.Stream).ToArray();
                using (Stream entry = package.CreateEntry(EntryName(tilesFolder, path)).Open())
                {
                    entry.Write(tile, 0, tile.Length);
                }
            }
        }

        /// <summary>
        /// Makes no folder, since the tiles live in the package.
        /// </summary>
        public void CreateDirectory(object sender, DirectoryEventArgs e)
        {
        }

        /// <summary>
        /// Finishes the package.
        /// </summary>
        public void Close()
        {
            package.Dispose();
        }

        /// <summary>
        /// Opens a file that is on disk as it is, and reads a tile that is not from the package of its tiles folder.
        /// </summary>
        public static void InputNeeded(object sender, StreamEventArgs e)
        {
            string path = LocalPath(e.Uri);
            string tilesFolder = TilesFolder(path);
            if (File.Exists(path) || tilesFolder == null)
            {
                e.Stream = File.OpenRead(path);
                return;
            }

            string packagePath = tilesFolder.Substring(0, tilesFolder.Length - TilesSuffix.Length) + ".ism";
            using (ZipArchive archive = new ZipArchive(File.OpenRead(packagePath), ZipArchiveMode.Read))
            {
                ZipArchiveEntry entry = archive.GetEntry(EntryName(tilesFolder, path));
                if (entry == null)
                {
                    throw new FileNotFoundException("Tile not found in " + packagePath, path);
                }

                MemoryStream tile = new MemoryStream();
                using (Stream entryStream = entry.Open())
                {
                    entryStream.CopyTo(tile);
                }

                tile.Position = 0;
                e.Stream = tile;
            }
        }

        /// <summary>
        /// Closes the stream that InputNeeded gave.
        /// </summary>
        public static void InputCompleted(object sender, StreamEventArgs e)
        {
            e.Stream.Close();
        }

        private static string LocalPath(string uri)
        {
            Uri parsed = new Uri(uri, UriKind.RelativeOrAbsolute);
            return Path.GetFullPath(parsed.IsAbsoluteUri ? parsed.LocalPath : uri);
        }

        /// <summary>
        /// Returns the nearest folder above the path whose name ends in _files, or null when there is none.
        /// </summary>
        private static string TilesFolder(string path)
        {
            for (string folder = Path.GetDirectoryName(path); !String.IsNullOrEmpty(folder); folder = Path.GetDirectoryName(folder))
            {
                if (folder.EndsWith(TilesSuffix, StringComparison.Ordinal))
                {
                    return folder;
                }
            }

            return null;
        }

        /// <summary>
        /// Names a tile by its path from the folder that holds its tiles folder and the package, with '/' separators.
        /// </summary>
        private static string EntryName(string tilesFolder, string path)
        {
            return (Path.GetFileName(tilesFolder) + path.Substring(tilesFolder.Length)).Replace(Path.DirectorySeparatorChar, '/');
        }
    }
}
