/*
 * Tests two DZTCommon helpers: Morton interleaving of x and y coordinates, and recognising either
 * Deep Zoom XML namespace.
 */
using System.Xml.Linq;
using Xunit;

namespace Microsoft.DeepZoomTools.Tests
{
    public class DZTCommonTests
    {
        [Fact]
        public void XYToMortonInterleavesXIntoEvenBitsAndYIntoOddBits()
        {
            Assert.Equal(0UL, DZTCommon.XYToMorton(0, 0));
            Assert.Equal(1UL, DZTCommon.XYToMorton(1, 0));
            Assert.Equal(2UL, DZTCommon.XYToMorton(0, 1));
            // x = 2 sets bit 1, which lands on bit 2 (4); y = 3 sets bits 0 and 1, which land on
            // bits 1 and 3 (2 + 8); 4 + 10 = 14.
            Assert.Equal(14UL, DZTCommon.XYToMorton(2, 3));
        }

        [Fact]
        public void VerifyDZNamespaceAcceptsBothDeepZoomNamespacesOnly()
        {
            Assert.True(DZTCommon.VerifyDZNamespace(DZTCommon.DeepZoomNamespace));
            Assert.True(DZTCommon.VerifyDZNamespace(XNamespace.Get("http://schemas.microsoft.com/deepzoom/2008")));
            Assert.False(DZTCommon.VerifyDZNamespace(XNamespace.Get("http://example.com/other")));
        }
    }
}
