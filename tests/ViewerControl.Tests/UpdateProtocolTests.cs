using System;
using System.IO;
using ViewerControl.Updates;
using Xunit;

namespace ViewerControl.Tests
{
    public class UpdateProtocolTests
    {
        [Fact]
        public void ParseVersionAcceptsOnlyOneSpelling()
        {
            Assert.Equal(new Version(2, 17, 86), UpdateProtocol.ParseVersion("2.17.86"));
            Assert.Throws<InvalidDataException>(() => UpdateProtocol.ParseVersion("2.017.86"));
        }
    }
}
