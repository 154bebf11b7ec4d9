/*
 * Drives the worksheet functions end to end. Formulas are typed into an Excel application object
 * with the ribbon add-in and the XLL module started. The results are checked both in the cells and
 * in what a separately logged-in API reads from the server. App and Sheet are static and shared by
 * the helpers, so Start must run first in every test. Work the add-in posts runs only while
 * DoEvents is pumped, which Until does between its checks.
 */
using System;
using System.Threading;
using AddinExpress.MSO;
using fendenix;
using ixverio;
using Xunit;
using Excel = Microsoft.Office.Interop.Excel;

namespace tests
{
    /// <summary>The worksheet functions typed into cells of the Excel stand-in with the add-in loaded, against the server stand-in.</summary>
    [Collection("server")]
    public class FunctionTests
    {
        /// <summary>
        /// Replaced by each Start call, not reused between tests.
        /// </summary>
        static Excel.Application App;
        static dynamic Sheet;

        // The host's start, logged in as ada; posted work runs at DoEvents.
        static void Start()
        {
            App = new Excel.Application { UiContext = null };
            App.Workbooks.Add();
            Sheet = App.ActiveSheet;
            ADXAddinModule.Start(typeof(iPushPullRibbon), App);
            ADXXLLModule.Start(typeof(daltaTra), App, out _);
            // Login is skipped when the shared API is already logged in, for example by an earlier
            // test in the collection.
            if (!Common.Instance.API.LoggedIn) Common.Instance.API.Login("ada@example.com", "ada-pass", false);
        }

        static void Until(Func<bool> done, bool doEvents = true)
        {
            // Polls up to 200 times at 50 ms, about ten seconds, optionally pumping posted work.
            // The final assert makes a timeout fail the test.
            for (int i = 0; i < 200 && !done(); i++) { Thread.Sleep(50); if (doEvents) App.DoEvents(); }
            Assert.True(done());
        }

        /// <summary>
        /// A number reads back as its string, so 7 compares as "7".
        /// </summary>
        static string Text(dynamic sheet, string cell) => Convert.ToString(sheet.Range[cell].Value);

        // Markets/Stocks as the server holds it, read by another client.
        static Content Server()
        {
            // Every call logs in and pulls afresh, so each poll sees the current server state.
            // PullStatic must succeed before Content is read.
            var api = new API("tests", "tests-secret", "1.0.0");
            api.Login("bob@example.com", "bob-pass", false);
            var page = api.GetPageByName("Markets", "Stocks");
            Assert.True(page.PullStatic().OK);
            return page.Content;
        }

        [Fact]
        public void PushedRangeReachesThePageAndALivePullAndIsPushedAgainOnChange()
        {
            Start();
            // B2 first holds a link formula and is then overwritten with a plain value, so the
            // pushed cell must not keep the link.
            Sheet.Range["B2"].Formula = "=iPushFusionLink(\"Rates\", \"Markets\", \"r\")";
            Sheet.Range["B2"].Value = "ABC";
            Sheet.Range["C2"].Value = 7;
            Sheet.Range["D1"].Value = true;
            // The last two arguments are the interval 0 and the update flag, read from D1, so
            // clearing D1 later stops the pushing.
            Sheet.Range["A1"].Formula = "=iPushFusion(\"Stocks\", \"Markets\", $B$2:$C$2, $B$2:$C$2, $B$2:$C$2, 0, D1)";
            dynamic pull = App.ActiveWorkbook.Worksheets.Add();
            pull.Range["A1"].Formula = "=iPullFusion(\"Stocks\", \"Markets\", 1, TRUE)";
            // The display array over B1:C1 puts the page's second column in C1.
            pull.Range["B1:C1"].FormulaArray = "=iPullFusionDisplay(A1)";
            // Waiting on both the live pull and the server proves the push went out and came back
            // through the pull.
            Until(() => Text(pull, "C1") == "7" && Server()[0, 1].Value == "7");
            Assert.DoesNotContain("ERROR", Text(Sheet, "A1"));
            Assert.Null(Server()[0, 0].Link);   // B2's link went with its formula

            // Pushed once per change: the push status's recalculation and the pull's refreshes send nothing more.
            int seq = Server().SequenceNumber;
            for (int i = 0; i < 60; i++) { Thread.Sleep(50); App.DoEvents(); }
            Assert.Equal(seq, Server().SequenceNumber);

            Sheet.Range["C2"].Value = 8;
            // After one edit the pull shows 8, and the untouched B2 value is still "ABC" on the
            // server.
            Until(() => Text(pull, "C1") == "8" && Server()[0, 0].Value == "ABC");

            // update FALSE: nothing is sent.
            Sheet.Range["D1"].Value = false;
            Sheet.Range["C2"].Value = 9;
            App.DoEvents();
            // A fixed wait is used instead of Until, because the check is that nothing arrives.
            Thread.Sleep(1000);
            Assert.Equal("8", Server()[0, 1].Value);
            Assert.EndsWith(fendenix.Properties.Resources.IPP_XLL_PAUSED, Text(Sheet, "A1"));
        }

        [Fact]
        public void LinkCellsArriveAsLinksInThePushedContentWhenTheWorkbookCloses()
        {
            Start();
            Sheet.Range["B2"].Formula = "=iPushFusionLink(\"Rates\", \"Markets\", \"rates\")";
            Sheet.Range["C2"].Formula = "=iPushFusionExternalLink(\"http://example.com/\", \"site\")";
            // The fifth argument is left empty, the interval is 0 and update is TRUE.
            Sheet.Range["A1"].Formula = "=iPushFusion(\"Stocks\", \"Markets\", B2:C2, B2:C2, , 0, TRUE)";
            // A link cell shows its label text, not its target.
            Assert.Equal("rates", Text(Sheet, "B2"));
            App.ActiveWorkbook.Close();
            Content content = null;
            // Until runs without DoEvents here, polling the server until the closed workbook's
            // content shows a link in column 1.
            Until(() => (content = Server())[0, 1].Link != null, false);

            // Converting the stored content back to formulas must rebuild each link function with
            // its original arguments.
            var formulas = Common.Instance.RangeConverter.IPPContentToArray(content, 0, 0, true);
            Assert.Equal("=iPushFusionLink(\"Rates\", \"Markets\", \"rates\")", formulas[0, 0]);
            Assert.Equal("=iPushFusionExternalLink(\"http://example.com/\", \"site\")", formulas[0, 1]);
        }

        [Fact]
        public void PullTimeTicks()
        {
            Start();
            // With interval 1, the text should change well within Until's ten seconds.
            Sheet.Range["A1"].Formula = "=iPullFusionTime(1, TRUE)";
            string first = Text(Sheet, "A1");
            Assert.Matches(@"^\d\d:\d\d:\d\d$", first);
            Until(() => Text(Sheet, "A1") != first);

            // A cell's RTD call with the interval alone gets the time as text.
            Array topics = new[] { "1" };
            bool newValues = true;
            // Topic id 1 and a one-element topics array carry only the interval. The server is
            // disposed after the single call.
            using (var server = new iPullTimeRtdServer())
                Assert.Matches(@"^\d\d:\d\d:\d\d$", Convert.ToString(server.ConnectData(1, ref topics, ref newValues)));
        }

        [Fact]
        public void RangeTestTimesTheConversions()
        {
            Start();
            // Two runs over B2:C4, a range of 3 rows by 2 columns, give the "2 x 3x2" prefix of
            // the timing text.
            Sheet.Range["A1"].Formula = "=iRangeTestFusion(B2:C4, TRUE, 2)";
            Assert.StartsWith("2 x 3x2 cells: ", Text(Sheet, "A1"));
        }

        [Fact]
        public void PushRejectsABadIntervalAndABadUpdateFlag()
        {
            Start();
            // An interval of -1 and the text "yes" for the update flag must each show their own
            // error text in the cell.
            Sheet.Range["A1"].Formula = "=iPushFusion(\"Stocks\", \"Markets\", B2, , , -1, TRUE)";
            Sheet.Range["A2"].Formula = "=iPushFusion(\"Stocks\", \"Markets\", B2, , , 0, \"yes\")";
            Assert.Equal(fendenix.Properties.Resources.IPP_XLL_ERR_INTERVAL, Text(Sheet, "A1"));
            Assert.Equal(fendenix.Properties.Resources.IPP_XLL_ERR_UPDATE, Text(Sheet, "A2"));
        }
    }
}
