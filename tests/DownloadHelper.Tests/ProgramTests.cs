/*
 * Checks the Base64Encode and HMACSHA1 helpers of Program against fixed expected strings.
 */
using Xunit;

namespace DownloadHelper.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void AuthorizationRulesEncodeUtf8AndSignWithHmacSha1()
        {
            Assert.Equal("YWI=", Program.Base64Encode("ab"));
            // RFC 2202, test case 2.
            Assert.Equal("7/zfauXrL6LSdBbV8YTfnCWafHk=", Program.HMACSHA1("Jefe", "what do ya want for nothing?"));
        }
    }
}
