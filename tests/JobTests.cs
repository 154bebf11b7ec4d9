/*
 * Presses the ribbon's buttons and context menu the way a user would, and then checks the sheet,
 * the ribbon state and the server. Each test starts the host or reuses it. Controls are found by
 * caption, and a Windows Forms timer answers the modal dialogs the click opens. Loader keeps one
 * host for the whole run, so Start logs out, clears the thread's synchronization context and adds
 * a new workbook instead of restarting. Sheet always follows the active sheet, so pulls that add a
 * worksheet move it. The remember-me change to the shared configuration is undone in finally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using AddinExpress.MSO;
using ExcelHost;
using fendenix;
using ixverio;
using Xunit;
using Res = fendenix.Properties.Resources;

namespace tests
{
    /// <summary>The ribbon's commands, started as the Excel stand-in program starts the add-in, against the server stand-in.</summary>
    [Collection("server")]
    public class JobTests
    {
        /// <summary>
        /// This is the same API the add-in uses, so logging in or out here changes what the ribbon
        /// shows.
        /// </summary>
        static API Api => Common.Instance.API;
        static dynamic Sheet => Loader.App.ActiveSheet;

        // The host with the add-in loaded once (the add-in keeps its host), then a new workbook per test; posted work runs at DoEvents.
        static void Start(bool login)
        {
            // Logging out first means each test's login state depends only on its own login
            // argument.
            if (Api.LoggedIn) Api.Logout();
            SynchronizationContext.SetSynchronizationContext(null);
            // Loader.Start runs only when there is no host yet. Later tests just add a workbook,
            // which becomes the active one.
            if (Loader.App == null) Loader.Start(); else Loader.App.Workbooks.Add();
            if (login) Api.Login("ada@example.com", "ada-pass", false);
            // Pumps posted work so the ribbon reflects the login before a test reads it.
            Loader.App.DoEvents();
        }

        /// <summary>
        /// Flattens the control tree depth first, with each control placed before its children.
        /// </summary>
        static IEnumerable<ADXRibbonControl> Tree(IEnumerable<ADXRibbonControl> cs) => cs.SelectMany(c => new[] { c }.Concat(Tree(c.Controls)));
        /// <summary>
        /// Groups are excluded, so only a non-group control with the caption matches. First throws
        /// when none does.
        /// </summary>
        static ADXRibbonControl Ribbon(string caption) => Tree(Loader.Ribbon.Components<ADXRibbonTab>()).First(c => c.Caption == caption && !(c is ADXRibbonGroup));
        /// <summary>
        /// The first control of the first tab shows the logged-in user, or a prompt to log in.
        /// </summary>
        static ADXRibbonControl LoginGroup => Loader.Ribbon.Components<ADXRibbonTab>().First().Controls[0];

        // Runs an action; message boxes get the answer and their texts are returned, other modal forms go to fill.
        static List<string> Modal(Action action, Action<Form> fill = null, DialogResult answer = DialogResult.Yes)
        {
            var shown = new List<string>();
            // Both sets start with the forms already open, so only dialogs opened by the action
            // are handled.
            var seen = new HashSet<Form>(Application.OpenForms.Cast<Form>());
            var done = new HashSet<Form>(seen);
            var timer = new System.Windows.Forms.Timer { Interval = 50 };
            timer.Tick += (s, e) =>
            {
                // A form is answered on the tick after it is first seen, once its dialog loop runs.
                foreach (var f in Application.OpenForms.Cast<Form>().Where(f => f.Visible && f.Modal && !seen.Add(f) && done.Add(f)).ToList())
                    if (f.GetType().Name == "MessageBoxForm")
                    {
                        // The message text is read from a non-public field by reflection, so the
                        // field name must match the message box class in use.
                        shown.Add((string)f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f));
                        // Setting DialogResult on a modal form ends its dialog loop with that
                        // answer.
                        f.DialogResult = answer;
                    }
                    else f.BeginInvoke((Action)(() => fill(f)));
            };
            timer.Start();
            // The action blocks inside the dialog loops, and their message pumping is what lets
            // the timer tick. The timer is disposed even if the action throws.
            try { action(); } finally { timer.Dispose(); }
            return shown;
        }

        /// <summary>
        /// Searches nested controls too and takes the first match. A missing name throws
        /// IndexOutOfRangeException.
        /// </summary>
        static T Find<T>(Form f, string name) where T : Control => (T)f.Controls.Find(name, true)[0];

        // PageSelectionDialog: Markets/Rates into the selection or a new worksheet.
        static Action<Form> Choose(bool newWorksheet) => f =>
        {
            var tree = Find<TreeView>(f, "treePages");
            // First throws if Markets or its Rates child is missing from the tree.
            tree.SelectedNode = tree.Nodes.Cast<TreeNode>().First(n => n.Text == "Markets").Nodes.Cast<TreeNode>().First(n => n.Text == "Rates");
            var target = Find<RadioButton>(f, newWorksheet ? "radioNewWorksheet" : "radioSelectedRange");
            // The destination is chosen only when its radio button is shown. Otherwise the dialog
            // keeps its own choice.
            if (target.Visible) target.Checked = true;
            Find<Button>(f, "btnOK").PerformClick();
        };

        static void Until(Func<bool> done)
        {
            for (int i = 0; i < 200 && !done(); i++) { Thread.Sleep(50); Loader.App.DoEvents(); }
            Assert.True(done());
        }

        static string Text(string cell) => Convert.ToString(Sheet.Range[cell].Value);

        // A live pull of Markets/Rates into B2:C4 with its function in A1, through the ribbon's Pull button.
        static void LivePull(string target = "B2", string functionCell = "A1", List<string> shown = null)
        {
            Sheet.Range[target].Select();
            var msgs = Modal(() => Ribbon("Pull").DoClick(), Choose(false));
            // The range picker is still open after the first Modal returns. Last takes the most
            // recently opened one.
            var picker = Application.OpenForms.OfType<RangePickerDialog>().Last();
            Find<TextBox>(picker, "ctrlCellPicker").Text = functionCell;
            var ok = Find<Button>(picker, "btnOk");
            // OnClick is called through reflection, inside Modal so that any message box it raises
            // is answered and its text collected.
            msgs.AddRange(Modal(() => typeof(Button).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(ok, new object[] { EventArgs.Empty })));
            // Texts from both steps are handed back only when the caller passed a list.
            shown?.AddRange(msgs);
        }

        [Fact]
        public void StartsLoggedOutOrLogsInByItselfWithRememberMe()
        {
            Start(false);
            Assert.False(Api.LoggedIn);
            Assert.StartsWith("Please log in", LoginGroup.Caption);
            // A separate API logs in with the third argument true, and RememberMe is then stored.
            // AddInStartup then has to log the shared API in with no dialog.
            new API("tests", "tests-secret", "1.0.0").Login("ada@example.com", "ada-pass", true);
            sollaDorConfig.Current.RememberMe = true;
            sollaDorConfig.Store(sollaDorConfig.Current);
            try
            {
                Loader.Ribbon.AddInStartup();
                Loader.App.DoEvents();
                Assert.True(Api.LoggedIn);
                Assert.Equal("ada@example.com", LoginGroup.Caption);
            }
            finally
            {
                // Restored even on failure, so later tests do not begin from a remembered login.
                sollaDorConfig.Current.RememberMe = false;
                sollaDorConfig.Store(sollaDorConfig.Current);
            }
        }

        [Fact]
        public void LoginDialogLogsInAndAWrongPasswordStaysLoggedOut()
        {
            Start(false);
            // Fills the first two text boxes in control order as user and password. If Login
            // leaves the dialog open, as after a failure, it is closed.
            Action<Form> login(string password) => f =>
            {
                var boxes = f.Controls.OfType<TextBox>().ToList();
                boxes[0].Text = "ada@example.com";
                boxes[1].Text = password;
                f.Controls.OfType<Button>().First(b => b.Text == "Login").PerformClick();
                if (f.Visible) f.Close();
            };
            var shown = Modal(() => Ribbon("Login").DoClick(), login("wrong"));
            // A wrong password raises exactly one message box, starting with the login-failure
            // text.
            Assert.StartsWith(Res.IPP_XLL_ERR_LOGIN_FAILED, Assert.Single(shown));
            Assert.False(Api.LoggedIn);

            Modal(() => Ribbon("Login").DoClick(), login("ada-pass"));
            // Lets posted ribbon updates run before the caption and Enabled states are read.
            Loader.App.DoEvents();
            Assert.True(Api.LoggedIn);
            Assert.Equal("ada@example.com", LoginGroup.Caption);
            Assert.True(Ribbon("Logout").Enabled && Ribbon("Pull").Enabled && !Ribbon("Login").Enabled);
        }

        [Fact]
        public void LogoutAsksFirstWhenLogoutNagIsSet()
        {
            Start(true);
            sollaDorConfig.Current.LogoutNag = true;
            // With LogoutNag on, Logout first asks for confirmation, and answering No keeps the
            // session.
            Assert.Equal(Res.IPP_XLL_CONFIRM_LOGOUT, Assert.Single(Modal(() => Ribbon("Logout").DoClick(), answer: DialogResult.No)));
            Assert.True(Api.LoggedIn);
            // Modal's default answer, Yes, confirms, and the ribbon change shows once posted work
            // runs.
            Modal(() => Ribbon("Logout").DoClick());
            Loader.App.DoEvents();
            Assert.False(Api.LoggedIn);
            Assert.False(Ribbon("Logout").Enabled);
            Assert.StartsWith("Please log in", LoginGroup.Caption);
        }

        [Fact]
        public void ManualPullFillsTheSelectionAfterConfirmingOrANewWorksheet()
        {
            Start(true);
            // The page's C2 gets a bottom border of no colour (automatic), C3 a fill, a font colour and a bottom border colour.
            var page = Api.GetPageByName("Markets", "Rates");
            page.PullStatic();
            Cell c2 = page.Content[0, 1], c3 = page.Content[1, 1];
            // New Cell objects with copied style dictionaries are pushed, so c2 and c3 stay
            // unchanged for the restore in finally.
            page.Content[0, 1] = new Cell { Value = c2.Value, Styles = new Dictionary<string, string>(c2.Styles) { ["bbs"] = "solid" } };
            page.Content[1, 1] = new Cell { Value = c3.Value, FormattedValue = c3.FormattedValue, Styles = new Dictionary<string, string>(c3.Styles) { ["bbs"] = "solid", ["background-color"] = "FF0000", ["color"] = "0000FF", ["bbc"] = "00FF00" } };
            Assert.True(page.PushStatic(page.Content).OK);
            Sheet.Range["B2"].Select();
            // The overwrite warning is expected exactly once and is answered Yes before the cells
            // are filled.
            try { Assert.Equal(Res.IPP_XLL_WARN_CELL_OVERWRITE, Assert.Single(Modal(() => Ribbon("Manual").DoClick(), Choose(false)))); }
            finally { page.Content[0, 1] = c2; page.Content[1, 1] = c3; page.PushStatic(page.Content); }
            // The page's first column lands from B2 down to B4, starting with "Tenor" and ending
            // with "3M".
            Assert.Equal("Tenor", Text("B2"));
            Assert.Equal("3M", Text("B4"));
            var bottom = Microsoft.Office.Interop.Excel.XlBordersIndex.xlEdgeBottom;
            // A bottom border with no colour reads back as 0.
            Assert.Equal(0, (int)Sheet.Range["C2"].Borders[bottom].Color);
            Assert.Equal(0x0000FF, (int)Sheet.Range["C3"].Interior.Color);   // OLE colours are BGR
            Assert.Equal(0xFF0000, (int)Sheet.Range["C3"].Font.Color);
            Assert.Equal(0x00FF00, (int)Sheet.Range["C3"].Borders[bottom].Color);

            Modal(() => Ribbon("Manual").DoClick(), Choose(true));
            // Choosing a new worksheet adds a second sheet and makes it active, so Sheet now reads
            // the pulled data there.
            Assert.Equal(2, Loader.App.ActiveWorkbook.Worksheets.Count);
            Assert.Contains("Tenor", ((object[,])Sheet.UsedRange.Value).Cast<object>().Select(Convert.ToString));

            // Properties of components no longer there are all cleared when the pages are refreshed.
            Sheet.CustomProperties.Add("ipushpull_1", "{}");
            Sheet.CustomProperties.Add("ipushpull_2", "{}");
            Api.RefreshServerInfo();
            Assert.Equal(0, Sheet.CustomProperties.Count);
        }

        [Fact]
        public void ContextMenuPullsFromTheLastPage()
        {
            Start(true);
            var pull = Tree(Loader.Ribbon.Components<ADXRibbonContextMenu>()).First(c => c.Caption == "Pull...");
            // Runs the context menu's update before it is shown. Logged in, the Pull... entry must
            // be visible.
            pull.DoPropertyChanging();
            Assert.True(pull.Visible);
            var manual = pull.Controls[0];
            // The submenu is created before the first pull and again after it. Only the second
            // time must its first entry name the last page used.
            manual.DoCreate();
            Sheet.Range["B2"].Select();
            Modal(() => manual.Controls[1].DoClick(), Choose(false));
            manual.DoCreate();
            Assert.Equal("Pull from Markets/Rates", manual.Controls[0].Caption);
            Assert.True(manual.Controls[0].Visible);
            Sheet.Range["E10"].Select();
            // With no fill action, only message boxes can be answered here, so the pull must go
            // straight into E10 with no page dialog.
            Modal(() => manual.Controls[0].DoClick());
            Assert.Equal("Tenor", Text("E10"));
        }

        [Fact]
        public void LivePullWritesItsFormulasFollowsThePageAndRefusesItsFunctionInTheRange()
        {
            Start(true);
            LivePull();
            Assert.Equal("=iPullFusion(\"Rates\", \"Markets\", 1, TRUE)", Sheet.Range["A1"].Formula);
            // The function goes in A1, and every cell of B2:C4 gets a display formula that refers
            // to it. C4 is the last of those cells.
            Assert.Equal("=iPullFusionDisplay(A1)", Sheet.Range["C4"].Formula);
            Until(() => Text("C4") == "5.31");

            var other = new API("tests", "tests-secret", "1.0.0");
            other.Login("bob@example.com", "bob-pass", false);
            var page = other.GetPageByName("Markets", "Rates");
            page.PullStatic();
            // A second client changes row 2, column 1 and pushes. The live pull must follow with
            // no action in the workbook.
            page.Content[2, 1] = new Cell { Value = "6.01", Styles = page.Content[2, 1].Styles };
            Assert.True(page.PushStatic(page.Content).OK);
            Until(() => Text("C4") == "6.01");

            var shown = new List<string>();
            // F3 lies inside the new target E2:F4, so the function cell is refused with a message
            // and F3 gets no pull formula.
            LivePull("E2", "F3", shown);
            Assert.Contains("Cannot insert pull function into the range to be pulled to", shown);
            Assert.DoesNotContain("iPull", (string)Sheet.Range["F3"].Formula);
        }

        [Fact]
        public void PauseMarksThePullCellsAndStartResumes()
        {
            Start(true);
            Sheet.Range["A1"].Formula = "=iPullFusion(\"Rates\", \"Markets\", 1, TRUE)";
            // Calculate runs the new formula, and its status reads Success once it is subscribed.
            Loader.App.Calculate();
            Until(() => Text("A1").Contains("Success"));
            Ribbon("Pause").DoClick();
            // Pause rewrites the status straight away, with no DoEvents, and swaps which of Start
            // and Pause is enabled.
            Assert.EndsWith(Res.IPP_XLL_PAUSED, Text("A1"));
            Assert.True(Ribbon("Start").Enabled && !Ribbon("Pause").Enabled);
            Ribbon("Start").DoClick();
            Assert.DoesNotContain(Res.IPP_XLL_PAUSED, Text("A1"));
        }

        [Fact]
        public void SnapshotSavesValuesWhereTheLivePullFormulasWere()
        {
            Start(true);
            var page = Api.GetPageByName("Markets", "Rates");
            page.PullStatic();
            // The expected rate comes from the server, so the test does not depend on the stored
            // value.
            string rate = Convert.ToString(page.Content[2, 1].Value);
            LivePull();
            Until(() => Text("C4") == rate);
            var original = Loader.App.ActiveWorkbook;
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xlsx");
            // The save prompt returns a new temporary path, so the snapshot is written without a
            // dialog.
            Loader.App.SaveAsFilenamePrompt = initial => file;
            Ribbon("Snapshot").DoClick();
            var copy = Loader.App.Workbooks.Open(file).Worksheets[1];
            // The saved copy holds plain values and no pull formulas, while the open workbook
            // keeps its live ones.
            Assert.Equal(rate, Convert.ToString(copy.Range["C4"].Value));
            Assert.DoesNotContain("iPull", (string)copy.Range["C4"].Formula + copy.Range["A1"].Formula);
            Assert.Equal("=iPullFusionDisplay(A1)", original.Worksheets[1].Range["C4"].Formula);
        }

        [Fact]
        public void AboutShowsTheAddinAndTheUser()
        {
            Start(true);
            var labels = new List<string>();
            // The About form's label texts are collected, and the form is then closed so the
            // action returns.
            Modal(() => Ribbon("About").DoClick(), f => { labels.AddRange(f.Controls.OfType<Label>().Select(l => l.Text)); f.Close(); });
            Assert.Contains("ada@example.com", labels);
        }

        [Fact]
        public void DisplayInfoGivesAMetadataItemOrTheErrorForAnUnknownPage()
        {
            Start(true);
            Sheet.Range["A1"].Formula = "=iPullFusion(\"Rates\", \"Markets\", 1, TRUE)";
            Sheet.Range["B1"].Formula = "=iPullFusionDisplayInfo(A1, \"description\")";
            // A literal status text is parsed like a pull cell's, and it names a page that does
            // not exist, so the general details error is expected.
            Sheet.Range["B2"].Formula = "=iPullFusionDisplayInfo(\"12:00:00 Subscribing... [NOPE][MARKETS]\", \"description\")";
            Loader.App.Calculate();
            // B1 fills only once the pull in A1 has the page's details, so its value is polled.
            Until(() => Text("B1") == "Overnight rates");
            Assert.Equal(Res.IPP_XLL_ERR_IPAGEDETAILS_GENERAL, Text("B2"));
        }
    }
}
