/*
 * Checks Json.Parse against the Payg model: blank or truncated text gives null instead of
 * throwing, and key names bind regardless of case.
 */
using TelvaLor.Ui.Services;
using Xunit;

namespace TelvaLor.Ui.Tests
{
    public class JsonTests
    {
        [Fact]
        public void BlankOrMalformedInputGivesNull()
        {
            Assert.Null(Json.Parse<Payg>("  "));
            Assert.Null(Json.Parse<Payg>("{\"eligible\": tru"));
        }

        [Fact]
        public void KeysMatchRegardlessOfCase()
        {
            Payg p = Json.Parse<Payg>("{\"ELIGIBLE\":true,\"cap\":40,\"spent_this_month\":12.5,\"status\":\"enabled\"}");
            Assert.True(p.Eligible);
            Assert.Equal(40, p.Cap);
            // The snake_case property binds to the key of the same spelling.
            Assert.Equal(12.5, p.spent_this_month);
            Assert.Equal("enabled", p.Status);
        }
    }
}
