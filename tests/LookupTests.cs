using weltetra.reader.api;
using Xunit;

namespace ReaderTests
{
    public class LookupTests
    {
        [Fact]
        public void LookUpsNameKnownCodesAndUnknownOnes()
        {
            Assert.Equal("Invalid Password", Reader.Responses("25"));
            Assert.Equal("unknown", Reader.Responses("7E"));
            Assert.Equal("READY", Reader.States("2"));
            Assert.Equal("unknown", Reader.States("77"));
            Assert.Equal(ModelType.NL_RF2000, Reader.GetModelType("NL-RF2000"));
            Assert.Equal(ModelType.Max, Reader.GetModelType("NL-RF9"));
            Assert.True(Reader.Rf1000Series(ModelType.NL_RF2200));
            Assert.False(Reader.Rf1000Series(ModelType.NL_RF100));
        }
    }
}
