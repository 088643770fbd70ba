/*
 * Round-trips one tile through SmoothStreamingFile. A tile written under the description's _files
 * folder never appears as a loose file. The description is still opened as a plain file, next to
 * an .ism. The static input handlers then read the tile back by its file URI.
 */
using System;
using System.IO;
using Xunit;

namespace Microsoft.DeepZoomTools.Tests
{
    public class SmoothStreamingFileTests
    {
        [Fact]
        public void TilesArePackedAndReadBackWhileTheDescriptionStaysAFile()
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(folder);
            string description = Path.Combine(folder, "out.xml");
            string tile = Path.Combine(Path.Combine(Path.Combine(folder, "out_files"), "7"), "0_0.jpg");
            byte[] bytes = { 1, 2, 3, 4 };

            SmoothStreamingFile package = new SmoothStreamingFile(description);
            StreamEventArgs written = new StreamEventArgs(tile);
            package.OutputNeeded(null, written);
            written.Stream.Write(bytes, 0, bytes.Length);
            // The tile stream is closed before OutputCompleted is raised. The package is closed
            // before the checks below look for out.ism.
            written.Stream.Close();
            package.OutputCompleted(null, written);
            package.Close();

            StreamEventArgs descriptionArgs = new StreamEventArgs(description);
            package.OutputNeeded(null, descriptionArgs);
            descriptionArgs.Stream.Close();
            Assert.True(File.Exists(description));
            Assert.True(File.Exists(Path.Combine(folder, "out.ism")));
            Assert.False(File.Exists(tile));

            // Reading goes through the tile's file URI rather than its plain path. InputNeeded and
            // InputCompleted are static, so no package instance is needed for reading.
            StreamEventArgs read = new StreamEventArgs(new Uri(tile).ToString());
            SmoothStreamingFile.InputNeeded(null, read);
            MemoryStream copy = new MemoryStream();
            read.Stream.CopyTo(copy);
            SmoothStreamingFile.InputCompleted(null, read);
            Assert.Equal(bytes, copy.ToArray());

            Directory.Delete(folder, true);
        }
    }
}
