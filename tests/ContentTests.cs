using System.Collections.Generic;
using ixverio;
using Xunit;

namespace tests
{
    public class ContentTests
    {
        [Fact]
        public void StatusTextsFollowTheCode()
        {
            Assert.Equal("Success!", new iPPStatus(System.Net.HttpStatusCode.OK, true).ToString());
            Assert.Equal("Page not found", new iPPStatus(System.Net.HttpStatusCode.NotFound, true).ToString());
            Assert.Equal("The user you are trying accessing is not logged in", new iPPStatus(System.Net.HttpStatusCode.NotFound, false).ToString());
            Assert.Equal("custom", new iPPStatus(System.Net.HttpStatusCode.BadRequest, true, "custom").ToString());
        }
    }
}
