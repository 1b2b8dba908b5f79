using TORDAFEN.NET.Utils;
using Xunit;
using Assert = Xunit.Assert;

namespace TORDAFEN.NET.Tests
{
    public class HelpersTest
    {
        [Fact]
        public void Hex()
        {
            Assert.Equal("01 0A", HexaUtils.ToString(new byte[] { 1, 10 }));
        }
    }
}
