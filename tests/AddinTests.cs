/*
 * Checks three add-in helpers without a workbook: reading the page and folder names back out of a
 * pull cell's status text, the per-cell link registry in LinkManager, and the cache of push
 * proxies that Common.Instance shares across the collection.
 */
using fendenix;
using Xunit;

namespace tests
{
    // In the server collection: Common.Instance creates the API, which loads sollaDor.config while the fixture writes it.
    [Collection("server")]
    public class AddinTests
    {
        [Theory]
        [InlineData("12:00:00 Success [PRICES][FX][rows:2][cols:3] (paused)")]
        [InlineData("12:00:00 Error: Page not found [PRICES][FX]")]
        [InlineData("12:00:00 Subscribing... [PRICES][FX]")]
        public void DecodeiPullStringReadsWhatThePullSideWrites(string text)
        {
            // Each status form carries the page in the first bracket pair and the folder in the
            // second. Text before them is ignored, and so are extra pairs after them. For example,
            // "...Success [PRICES][FX][rows:2][cols:3] (paused)" gives PRICES and FX.
            string page, folder;
            Common.DecodeiPullString(text, out page, out folder);
            Assert.Equal("PRICES", page);
            Assert.Equal("FX", folder);

            // Text with no bracket pairs must set both outputs to empty strings, not null.
            Common.DecodeiPullString("Not logged in", out page, out folder);
            Assert.Equal("", page);
            Assert.Equal("", folder);
        }

        [Fact]
        public void LinksAreAddedFoundAndRemoved()
        {
            var links = new LinkManager();
            Link link;
            // Links are keyed by the full address, including workbook and sheet. The flag is read
            // back as External.
            links.Add("[Book1]Sheet1!$A$1", false, "FX/PRICES");
            Assert.True(links.Get("[Book1]Sheet1!$A$1", out link));
            Assert.Equal("FX/PRICES", link.URL);
            Assert.False(link.External);

            // A newer link in the cell outlives the removal of the old one.
            links.Add("[Book1]Sheet1!$A$1", true, "http://example.com/");
            // A removal that names the flag and URL only takes out that exact link, so the newer
            // external link stays. The address-only overload below clears whatever is left.
            links.Remove("[Book1]Sheet1!$A$1", false, "FX/PRICES");
            Assert.True(links.Get("[Book1]Sheet1!$A$1", out link));
            links.Remove("[Book1]Sheet1!$A$1");
            Assert.False(links.Get("[Book1]Sheet1!$A$1", out link));
        }

        [Fact]
        public void PushProxiesAreSharedByKeyIgnoringCase()
        {
            // Proxies are keyed by page, folder, the number and the flag. Page and folder compare
            // without regard to case, but a different flag gives a separate proxy.
            var proxy = Common.Instance.GetOrCreatePushProxy("Prices", "FX", 5, false);
            Assert.Same(proxy, Common.Instance.GetOrCreatePushProxy("PRICES", "fx", 5, false));
            Assert.NotSame(proxy, Common.Instance.GetOrCreatePushProxy("Prices", "FX", 5, true));

            // Deleting also ignores case and drops the cached entry, so the next request builds a
            // new proxy.
            Common.Instance.DeletePushProxy("prices", "fx", 5, false);
            Assert.NotSame(proxy, Common.Instance.GetOrCreatePushProxy("Prices", "FX", 5, false));
        }
    }
}
