using System.IO;
using Privobex.ExecutionEngine.Parser;
using Xunit;

namespace Privobex.Tests
{
    public class ScriptEngineTests
    {
        [Fact]
        public void ReaderDropsCarriageReturnsAndCountsLinesAcrossUnread()
        {
            var reader = new RewindableReader(new StringReader("ab\r\ncd"));
            Assert.Equal("ab\nc", reader.ReadStringWithExactLength(4));
            Assert.Equal(2, reader.LineNumber);
            reader.Unread("\nc");
            Assert.Equal(1, reader.LineNumber);
            Assert.Equal("\ncd", reader.ReadStringWithMaximumLength(10));
            Assert.True(reader.EndOfStream);
        }
    }
}
