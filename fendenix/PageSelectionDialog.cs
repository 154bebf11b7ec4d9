/*
 * Shows a modal dialog for picking a page, grouped under folders, from
 * `Common.Instance.API.Folders`, and adapts itself to the `Mode` passed to the constructor. On
 * `Load`, `ConfigureDialog` sets the title, OK text, visible options and help link for that mode,
 * picks an icon set by screen DPI and calls `PopulateTree`, which rebuilds every node and can
 * filter pages by the text box. The chosen page and folder are held in static properties, so they
 * outlast a dialog instance and are used to reselect nodes after each rebuild; `ClearSelection`
 * resets them. The `NewWorksheet`, `SharePushFirst` and `OverwriteFormulas` properties expose the
 * check states of their controls.
 */
using ixverio;
using System;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Resources;
using System.Windows.Forms;

namespace fendenix
{
    public partial class PageSelectionDialog : Form
    {
        #region Constants

        /// <summary>
        /// Win32 edit-control message that sets the cue (placeholder) text; a wParam of 1 keeps the
        /// cue shown while the box has focus, 0 hides it once focused.
        /// </summary>
        const int EM_SETCUEBANNER = 0x1501;

        #endregion

        #region Properties

        /// <summary>
        /// Static, so the last chosen page carries into later dialogs; `PopulateTree` compares each
        /// page with it using `==` to reselect its node after a rebuild.
        /// </summary>
        public static ixverio.Page SelectedPage { get; private set; }
        /// <summary>
        /// Set from a chosen page's `Folder` and also by clicking a top-level node, so it can name
        /// a folder while `SelectedPage` points elsewhere.
        /// </summary>
        public static ixverio.Folder SelectedFolder { get; private set; }
        /// <summary>
        /// After this call, a newly loaded dialog starts with OK disabled, since `ConfigureDialog`
        /// enables OK only when `SelectedPage` is non-null.
        /// </summary>
        internal static void ClearSelection()
        {
            SelectedFolder = null;
            SelectedPage = null;
        }
        /// <summary>
        /// `View` has no case of its own in `ConfigureDialog` and falls to its default branch;
        /// every other value has a case.
        /// </summary>
        public enum Mode
        {
            ManualPull,
            LivePull,
            ManualPush,
            LivePush,
            View,
            Share,
            LiveChart,
            ManualChart,
            ManagedPull,
            ManagedPush
        }

        /// <summary>
        /// Set once in the constructor; read by `ConfigureDialog` and
        /// `radioSelectedRange_CheckedChanged`.
        /// </summary>
        public Mode DialogMode { get; private set; }
        /// <summary>
        /// Filled from a resource per mode; the default (`View`) branch leaves it unset and hides
        /// the link that opens it.
        /// </summary>
        private string HelpLink { get; set; }

        public bool NewWorksheet
        {
            get { return radioNewWorksheet.Checked; }
        }
        /// <summary>
        /// In `Share` mode the dialog checks `radioSyncFromIpp`, which shares a panel with this
        /// radio, so this starts false.
        /// </summary>
        public bool SharePushFirst
        {
            get { return radioSyncFromExcel.Checked; }
        }
        public bool OverwriteFormulas
        {
            get { return checkOverwriteFormulas.Checked; }
        }

        /// <summary>
        /// True until the filter box first gets focus; `textBoxFilter_Enter` uses it to leave the
        /// cue banner alone on that first focus.
        /// </summary>
        bool InitialFilterGainFocus = true;

        #endregion

        #region Constructor

        // constructor
        public PageSelectionDialog(Mode dialogMode)
        {
            // Stored before `InitializeComponent`; mode-specific setup waits for `Load`, when the
            // form and filter box have handles.
            this.DialogMode = dialogMode;

            InitializeComponent();
        }

        #endregion

        #region Tree functions

        // populate the tree
        private void PopulateTree(string filter = "")
        {
            // if we're not logged in, leave the control disabled
            if (!Common.Instance.API.LoggedIn)
            {
                // Returns before clearing, so any earlier nodes stay shown but cannot be clicked.
                treePages.Enabled = false;
                return;
            }
            // enable the control in case it was previously disabled               
            treePages.Enabled = true;

            // Both the empty string and the cue-banner default text mean no filter, so typing
            // exactly the default text shows everything.
            bool useFilter = filter != "" && filter != fendenix.Properties.Resources.IPP_FILTER_DEFAULT;

            // Remembered during the loop and selected only once all nodes exist, so selection
            // lands on a node of the new tree.
            TreeNode nodeSelect = null;

            // keep track of folder, which might not contain pages
            TreeNode nodeFolderSelect = null;

            // Suppresses redraw while every node is recreated; any new early return below must
            // still reach `EndUpdate`.
            treePages.BeginUpdate();

            // clear the tree
            treePages.Nodes.Clear();

            // iterate through the folders updating the nodes
            foreach (ixverio.Folder folder in Common.Instance.API.Folders)
            {
                // update the node
                TreeNode node = new TreeNode(folder.Name);
                node.Tag = folder;

                // add pages
                foreach (ixverio.Page page in folder.Pages)
                {
                    // Culture-aware, case-insensitive substring match: filter "sales" matches a
                    // page named "Q3 Sales". Pages that fail get no node and cannot be selected.
                    if (!useFilter || CultureInfo.CurrentCulture.CompareInfo.IndexOf(page.Name, filter, CompareOptions.IgnoreCase) >= 0)
                    {
                        TreeNode childNode = new TreeNode(page.Name);
                        childNode.Tag = page;
                        node.Nodes.Add(childNode);

                        SetNodeImage(childNode);

                        // If the remembered page is filtered out, `nodeSelect` stays null and the
                        // folder fallback below applies.
                        if (page == SelectedPage)
                        {
                            nodeSelect = childNode;
                        }


                    }
                }

                // Without a filter every folder is added, empty ones too; with one, a folder is
                // added only when at least one page passed it, so filtering hides folders with no
                // matches.
                if (node.Nodes.Count > 0 || !useFilter)
                {
                    treePages.Nodes.Add(node);
                }

                // Called after the pages are added so the child count is known: a collapsed folder
                // with pages gets image 3, an empty one image 0.
                SetNodeImage(node);

                if (folder == SelectedFolder)
                {
                    nodeFolderSelect = node;
                }
            }

            // expand the tree if we're looking at a filter
            if (useFilter)
            {
                // Shows every matching page without the user opening folders.
                treePages.ExpandAll();
            }

            if (nodeSelect != null)
            {
                // Setting `SelectedNode` raises `AfterSelect`, which stores the same page again
                // and enables OK.
                treePages.SelectedNode = nodeSelect;
            }
            // maybe a folder is selected
            else if (nodeFolderSelect != null)
            {
                treePages.SelectedNode = nodeFolderSelect;
            }

            // make sure we can see it
            if (treePages.SelectedNode != null)
            {
                treePages.SelectedNode.EnsureVisible();
            }

            treePages.EndUpdate();

        }

        /// <summary>
        /// Runs from `Load` because it needs the form handle for `CreateGraphics` and the filter
        /// box handle for `SendMessage`.
        /// </summary>
        private void ConfigureDialog()
        {
            btnNewPage.Visible = false;

            switch (DialogMode)
            {
                case Mode.ManualPull:

                    Text = "Pull...";
                    btnOK.Text = "Pull";
                    linkWhatsThis.Visible = true;
                    HelpLink = Properties.Resources.IPP_HELP_LINK_MANUAL_PULL;
                    break;

                case Mode.LivePull:

                    Text = "Insert live pull function...";
                    btnOK.Text = "Live Pull";
                    linkWhatsThis.Visible = true;
                    HelpLink = Properties.Resources.IPP_HELP_LINK_LIVE_PULL;
                    break;

                case Mode.ManualPush:

                    Text = "Push...";
                    // Only the new-worksheet option is hidden; `radioSelectedRange` keeps its
                    // designer visibility unless the config check below hides it.
                    radioNewWorksheet.Visible = false;

                    btnOK.Text = "Push";
                    linkWhatsThis.Visible = true;
                    HelpLink = Properties.Resources.IPP_HELP_LINK_MANUAL_PUSH;
                    break;

                case Mode.ManualChart:

                    Text = "Push chart...";
                    radioNewWorksheet.Visible = false;

                    btnOK.Text = "Push";
                    linkWhatsThis.Visible = true;
                    HelpLink = Properties.Resources.IPP_HELP_LINK_MANUAL_CHART;
                    break;

                case Mode.LivePush:

                    Text = "Insert live push function...";
                    btnOK.Text = "Live Push";
                    linkWhatsThis.Visible = true;
                    HelpLink = Properties.Resources.IPP_HELP_LINK_LIVE_PUSH;
                    break;

                case Mode.Share:

                    Text = "Share the selected range...";
                    btnOK.Text = "Share";
                    radioNewWorksheet.Visible = true;
                    radioSelectedRange.Visible = true;
                    // `radioNewWorksheet` shares `panel1`, so this unchecks it; the change also
                    // raises `CheckedChanged`, which ties the sync radios and the overwrite
                    // checkbox to this choice.
                    radioSelectedRange.Checked = true;
                    radioSyncFromIpp.Visible = true;
                    radioSyncFromExcel.Visible = true;
                    radioSyncFromIpp.Checked = true;
                    linkWhatsThis.Visible = true;
                    checkOverwriteFormulas.Visible = true;
                    HelpLink = Properties.Resources.IPP_HELP_LINK_SHARED_RANGE;
                    break;

                case Mode.LiveChart:

                    Text = "Live push the selected chart...";
                    btnOK.Text = "Push";
                    radioNewWorksheet.Visible = false;
                    radioSelectedRange.Visible = false;
                    radioSyncFromIpp.Visible = false;
                    radioSyncFromExcel.Visible = false;
                    // Hidden and unchecked here, so `SharePushFirst` and the sync options play no
                    // part in these modes.
                    radioSyncFromIpp.Checked = false;
                    linkWhatsThis.Visible = true;
                    HelpLink = Properties.Resources.IPP_HELP_LINK_LIVE_CHART;
                    break;

                case Mode.ManagedPull:

                    Text = "Create a pre-configured manual pull...";
                    btnOK.Text = "Pull";
                    radioNewWorksheet.Visible = false;
                    radioSelectedRange.Visible = false;
                    radioSyncFromIpp.Visible = false;
                    radioSyncFromExcel.Visible = false;
                    radioSyncFromIpp.Checked = false;
                    linkWhatsThis.Visible = true;
                    HelpLink = Properties.Resources.IPP_HELP_LINK_MANAGED_PULL;
                    break;

                case Mode.ManagedPush:

                    Text = "Create a pre-configured manual push...";
                    btnOK.Text = "Push";
                    radioNewWorksheet.Visible = false;
                    radioSelectedRange.Visible = false;
                    radioSyncFromIpp.Visible = false;
                    radioSyncFromExcel.Visible = false;
                    radioSyncFromIpp.Checked = false;
                    linkWhatsThis.Visible = true;
                    HelpLink = Properties.Resources.IPP_HELP_LINK_MANAGED_PUSH;
                    break;

                default:
                    // view
                    Text = "My white boards...";
                    // With OK hidden, this mode only browses; Cancel closes it.
                    btnOK.Visible = false;
                    radioNewWorksheet.Visible = false;
                    radioSelectedRange.Visible = false;
                    linkWhatsThis.Visible = false;
                    break;
            }

            // Runs after the switch, so it overrides any mode's radio visibility; checked states
            // are untouched, so `NewWorksheet` still reads `radioNewWorksheet`, true by default
            // except in `Share` mode.
            if (!sollaDorConfig.Current.PushPullNewPage)
            {
                // user hasn't enabled this config so turn off the radio buttons
                radioNewWorksheet.Visible = false;
                radioSelectedRange.Visible = false;
            }
            
            // check dpi
            float dpiX;
            using (Graphics graphics = this.CreateGraphics())
            {
                dpiX = graphics.DpiX;
            }
            // Thresholds in dots per inch: 96 uses the 16px set, 144 the 32px set, 240 the 48px
            // set.
            if (dpiX < 100)
            {
                treePages.ImageList = imageListTree16;
            }
            else if (dpiX < 200)
            {
                treePages.ImageList = imageListTree32;
            }
            else
            {
                treePages.ImageList = imageListTree48;
            }

            // Indent matches the icon width so nodes line up for whichever set was chosen,
            // replacing the designer's 27.
            treePages.Indent = treePages.ImageList.ImageSize.Width;
            // Keeps the chosen node highlighted while focus sits in the filter box.
            treePages.HideSelection = false;

            PopulateTree();

            // wParam 1 keeps the cue visible while focused, since the filter box has tab index 0.
            NativeMethods.SendMessage(textBoxFilter.Handle, EM_SETCUEBANNER, (IntPtr)1, fendenix.Properties.Resources.IPP_FILTER_DEFAULT);

            // Enabled only if a page is remembered from an earlier dialog; otherwise `AfterSelect`
            // enables it.
            btnOK.Enabled = SelectedPage != null;
        }
        #endregion

        #region Events

        private void PageSelectionDialog_Load(object sender, EventArgs e)
        {
            ConfigureDialog();
        }

        private void treePages_AfterExpand(object sender, TreeViewEventArgs e)
        {
            TreeNode node = e.Node;
            // Only top-level folder nodes change icon on expand, for example to image 2 when they
            // hold pages.
            if (node.Level == 0 && node.IsExpanded)
            {
                SetNodeImage(node);
            }
        }

        private void treePages_AfterCollapse(object sender, TreeViewEventArgs e)
        {
            TreeNode node = e.Node;
            if (node.Level == 0 && !node.IsExpanded)
            {
                SetNodeImage(node);
            }
        }

        private void treePages_AfterSelect(object sender, TreeViewEventArgs e)
        {
            TreeNode node = e.Node;
            // Selecting a folder leaves `SelectedPage` and OK as they were, so OK can stay enabled
            // for an earlier page.
            if (node.Tag != null)
            {
                ixverio.Page page = node.Tag as ixverio.Page;
                if (page != null)
                {
                    SelectedPage = page;
                    SelectedFolder = page.Folder;
                    btnOK.Enabled = true;
                }
            }
        }

        /// <summary>
        /// With plus/minus glyphs hidden, a single click on a folder is how it opens or closes.
        /// </summary>
        private void treePages_NodeMouseClick(object sender, TreeNodeMouseClickEventArgs e)
        {
            // expand/collapse if this is a folder
            if (e.Node.Level == 0)
            {
                if (e.Node.IsExpanded)
                {
                    e.Node.Collapse();
                }
                else
                {
                    e.Node.Expand();
                }

                // Updates only the folder; `SelectedPage` keeps its value.
                SelectedFolder = e.Node.Tag as ixverio.Folder;
            }
        }

        private void textBoxFilter_TextChanged(object sender, EventArgs e)
        {
            // Re-sends the cue with wParam 0 so it hides while focused, then rebuilds the whole
            // tree on every keystroke.
            NativeMethods.SendMessage(textBoxFilter.Handle, EM_SETCUEBANNER, (IntPtr)0, fendenix.Properties.Resources.IPP_FILTER_DEFAULT);
            this.PopulateTree(textBoxFilter.Text);
        }

        private void btnRefresh_Click(object sender, EventArgs e)
        {
            try
            {
                // Any exception from the refresh or rebuild is swallowed; `finally` restores the
                // cursor either way, and the tree keeps its current state.
                Cursor.Current = Cursors.WaitCursor;
                Common.Instance.API.RefreshServerInfo();
                PopulateTree(textBoxFilter.Text);
                treePages.Select();
            }
            catch (Exception)
            {
                // just return
            }
            finally
            {
                Cursor.Current = Cursors.Default;
            }
        }

        #endregion

        private void btnNewPage_Click(object sender, EventArgs e)
        {
            CreatePageDialog dlg = new CreatePageDialog();
            dlg.StartPosition = FormStartPosition.CenterParent;

            if (dlg.ShowDialog(this) == DialogResult.OK)
            {
                try
                {
                    // create page
                    ixverio.Page newPage = dlg.SelectedFolder.CreatePage(dlg.NewPageName);
                    // A null result leaves the tree unchanged, though focus still returns to it.
                    if (newPage != null)
                    {
                        // refresh tree
                        AddPageToTree(newPage);
                    }
                    treePages.Select();
                }
                catch (Exception ex)
                {
                    // The exception message is shown with the window-name resource as caption.
                    MessageBox.Show(ex.Message, Properties.Resources.IPP_XLL_WINDOW_NAME, MessageBoxButtons.OK,
                                MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>
        /// Adds one node without a full rebuild; if no top-level node's folder equals the page's
        /// folder, nothing is added and the selection stays as it was.
        /// </summary>
        private void AddPageToTree(ixverio.Page p)
        {
            treePages.BeginUpdate();

            foreach (TreeNode node in treePages.Nodes)
            {
                if (node.Tag as ixverio.Folder == p.Folder)
                {
                    TreeNode newPage = new TreeNode(p.Name);
                    newPage.Tag = p;
                    node.Nodes.Add(newPage);
                    SetNodeImage(newPage);
                    // `Sort` orders every level by text, then the folder icon is refreshed, since
                    // the folder may have gone from empty (0) to holding pages.
                    treePages.Sort();
                    SetNodeImage(node);
                    // Raises `AfterSelect`, making the new page `SelectedPage` and enabling OK.
                    treePages.SelectedNode = newPage;
                    break;
                }
            }

            treePages.EndUpdate();

            // After `EndUpdate`, so scrolling reflects the repainted tree.
            treePages.SelectedNode?.EnsureVisible();
        }

        private void treePages_NodeMouseDoubleClick(object sender, TreeNodeMouseClickEventArgs e)
        {
            // open the page in the browser
            if (e.Node.Level == 1)
            {
                // Level-1 nodes hold pages; a page with an empty address is skipped and any start
                // failure is ignored.
                ixverio.Page p = e.Node.Tag as ixverio.Page;
                try
                {
                    if (!String.IsNullOrEmpty(p.WebURL))
                    {
                        System.Diagnostics.Process.Start(p.WebURL);
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        private void SetNodeImage(TreeNode node)
        {
            if (node == null)
            {
                return;
            }

            // Indexes follow the image lists' key order: 0 folder with no children, 1 any level-1
            // page, 2 expanded folder with children, 3 collapsed folder with children.
            int ix = 0;
            if (node.Level == 1)
            {
                // active page
                ix = 1;
            }
            else
            {
                // An expanded folder with no children still gets 0, not 2.
                if (node.IsExpanded && node.GetNodeCount(false) > 0)
                {
                    // folders open
                    ix = 2;
                }
                else
                {
                    if (node.GetNodeCount(false) > 0)
                    {
                        // folders closed
                        ix = 3;
                    }
                }
            }
            node.ImageIndex = ix;
            // Same index when selected, so a node's icon does not change on selection.
            node.SelectedImageIndex = ix;
        }

        private void radioSelectedRange_CheckedChanged(object sender, EventArgs e)
        {
            // In `Share` mode only, the sync options and the overwrite checkbox are shown just
            // while Selected Range is chosen.
            if (DialogMode != Mode.Share)
            {
                return;
            }

            radioSyncFromIpp.Visible = radioSelectedRange.Checked;
            radioSyncFromExcel.Visible = radioSelectedRange.Checked;
            
            checkOverwriteFormulas.Visible = radioSelectedRange.Checked;
        }

        private void linkWhatsThis_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            // `HelpLink` was set per mode in `ConfigureDialog`.
            Process.Start(HelpLink);
        }

        private void textBoxFilter_Enter(object sender, EventArgs e)
        {
            // don't delete text the first gain focus
            if (InitialFilterGainFocus)
            {
                // The first focus keeps the cue banner visible; later entries hide it while
                // focused.
                InitialFilterGainFocus = false;
                // skip
                return;
            }

            NativeMethods.SendMessage(textBoxFilter.Handle, EM_SETCUEBANNER, (IntPtr)0, fendenix.Properties.Resources.IPP_FILTER_DEFAULT);
        }
    }
}
