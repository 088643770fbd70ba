/*
 * Checks two behaviours of CollectionCreator. Its TileSize and MaxLevel setters must throw on bad
 * values and keep good ones. SaveDescription writes its XML to the given path, unless an
 * OutputNeeded handler supplies a stream, in which case the XML goes to that stream instead.
 */
using System;
using System.IO;
using System.Xml.Linq;
using Xunit;

namespace Microsoft.DeepZoomTools.Tests
{
    public class CollectionCreatorTests
    {
        [Fact]
        public void SettingsRefuseInvalidValuesAndKeepValidOnes()
        {
            CollectionCreator creator = new CollectionCreator();
            // 100 is not a power of two, and 32 and 2048 lie on either side of the accepted 512,
            // so each must throw.
            Assert.Throws<ArgumentOutOfRangeException>(() => creator.TileSize = 100);
            Assert.Throws<ArgumentOutOfRangeException>(() => creator.TileSize = 32);
            Assert.Throws<ArgumentOutOfRangeException>(() => creator.TileSize = 2048);
            Assert.Throws<ArgumentOutOfRangeException>(() => creator.MaxLevel = -1);

            creator.TileSize = 512;
            creator.MaxLevel = 9;
            Assert.Equal(512, creator.TileSize);
            Assert.Equal(9, creator.MaxLevel);
        }

        [Fact]
        public void DescriptionGoesToTheGivenStreamElseToTheFile()
        {
            XElement contents = new XElement(DZTCommon.DeepZoomNamespace + "Collection");
            string destination = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");
            CollectionCreator creator = new CollectionCreator();
            creator.SaveDescription(contents, destination);
            Assert.Equal(contents.ToString(), XElement.Load(destination).ToString());
            File.Delete(destination);

            // The same creator is reused, so the handlers added next only affect the second save.
            // The first save's file was deleted above, which is what gives the File.Exists check
            // its meaning.
            MemoryStream stream = new MemoryStream();
            StreamEventArgs completed = null;
            creator.OutputNeeded += (o, e) => e.Stream = stream;
            creator.OutputCompleted += (o, e) => completed = e;
            creator.SaveDescription(contents, destination);
            Assert.False(File.Exists(destination));
            // CanWrite being false shows the creator closed the supplied stream. ToArray still
            // works on a closed MemoryStream, so the bytes are copied into a new stream for
            // parsing.
            Assert.False(stream.CanWrite);
            Assert.Same(stream, completed.Stream);
            Assert.Equal(destination, completed.Uri);
            Assert.Equal(contents.ToString(), XElement.Load(new MemoryStream(stream.ToArray())).ToString());
        }
    }
}
