// Stand-in for Excel's window: the add-in's ribbon tab, the cell context menu, a grid of the
// active sheet with its sheet tabs, and the Save As dialog. Only the host's part, nothing more.
using System;
using System.Linq;
using System.Windows.Forms;
using AddinExpress.MSO;
using Excel = Microsoft.Office.Interop.Excel;

namespace ExcelHost
{
    public class HostForm : Form
    {
        readonly Excel.Application app;
        readonly ADXAddinModule module;
        readonly ToolStrip ribbon = new ToolStrip { GripStyle = ToolStripGripStyle.Hidden };
        readonly TextBox formulaBar = new TextBox { Dock = DockStyle.Top };
        /// <summary>
        /// Excel's sheet has 1,048,576 rows and 16,384 columns, but this grid shows only columns A
        /// to Z and rows 1 to 100 of the active sheet.
        /// </summary>
        readonly DataGridView grid = new DataGridView { Dock = DockStyle.Fill, VirtualMode = true, AllowUserToAddRows = false, ColumnCount = 26, RowCount = 100 };
        readonly ToolStrip tabs = new ToolStrip { Dock = DockStyle.Bottom, GripStyle = ToolStripGripStyle.Hidden };
        readonly Timer timer = new Timer { Interval = 200 };
        bool syncing;
        string editStart;

        public HostForm(Excel.Application app, ADXAddinModule module)
        {
            this.app = app;
            this.module = module;
            Text = "Excel stand-in";
            Width = 1000; Height = 650;
            for (int c = 0; c < grid.ColumnCount; c++)
                grid.Columns[c].HeaderText = ((char)('A' + c)).ToString();
            grid.RowHeadersWidth = 50;
            grid.CellValueNeeded += (s, e) => e.Value = Cell(e.RowIndex, e.ColumnIndex).Text;
            grid.EditingControlShowing += (s, e) => e.Control.Text = editStart = Cell(grid.CurrentCell.RowIndex, grid.CurrentCell.ColumnIndex).Formula;
            // A click selects and never edits, as in Excel (typing, F2 and the formula bar edit); it
            // also takes back the keyboard focus that a closed dialog or menu left elsewhere.
            grid.MouseDown += (s, e) => grid.Focus();
            grid.CellBeginEdit += (s, e) => e.Cancel = MouseButtons != MouseButtons.None;
            // An unchanged edit writes nothing back: the add-in may have filled the cell meanwhile.
            grid.CellValuePushed += (s, e) => { if ((e.Value as string ?? "") != editStart) Enter(Cell(e.RowIndex, e.ColumnIndex), e.Value as string ?? ""); };
            grid.SelectionChanged += (s, e) => SelectFromGrid();
            grid.RowPostPaint += (s, e) => TextRenderer.DrawText(e.Graphics, (e.RowIndex + 1).ToString(), grid.Font, e.RowBounds.Location + new System.Drawing.Size(4, 4), grid.RowHeadersDefaultCellStyle.ForeColor);
            formulaBar.KeyDown += (s, e) => { if (e.KeyCode == Keys.Enter && grid.CurrentCell != null) Enter(Cell(grid.CurrentCell.RowIndex, grid.CurrentCell.ColumnIndex), formulaBar.Text); };
            grid.ContextMenuStrip = new ContextMenuStrip();
            grid.ContextMenuStrip.Opening += (s, e) => BuildContextMenu(grid.ContextMenuStrip.Items);
            grid.CellMouseDown += (s, e) => { if (e.Button == MouseButtons.Right && e.RowIndex >= 0 && e.ColumnIndex >= 0 && !grid[e.ColumnIndex, e.RowIndex].Selected) grid.CurrentCell = grid[e.ColumnIndex, e.RowIndex]; };
            Controls.Add(grid);
            Controls.Add(formulaBar);
            Controls.Add(ribbon);
            Controls.Add(tabs);
            BuildRibbon();
            timer.Tick += (s, e) => Tick();
            timer.Start();
            app.SaveAsFilenamePrompt = initial =>
            {
                using (var d = new SaveFileDialog { FileName = initial })
                    return d.ShowDialog(this) == DialogResult.OK ? d.FileName : (object)false;
            };
            FormClosing += (s, e) => { foreach (Excel.Workbook wb in app.Workbooks.Cast<Excel.Workbook>().ToList()) wb.Close(); };
        }

        Excel.Range Cell(int row, int col) => ((Excel.Worksheet)app.ActiveSheet).Cells[row + 1, col + 1];

        /// <summary>
        /// Excel also reads dates, times and percentages from typed text, but here only numbers and
        /// TRUE/FALSE are converted and anything else is stored as text.
        /// </summary>
        void Enter(Excel.Range cell, string text)
        {
            if (text.StartsWith("=")) cell.Formula = text;
            else cell.Value = double.TryParse(text, out var d) ? d : bool.TryParse(text, out var b) ? b : (object)text;
            grid.Invalidate();
        }

        // The tab's groups in order: a caption, then its buttons and split buttons with their menus.
        void BuildRibbon()
        {
            foreach (var tab in module.Components<ADXRibbonTab>())
                foreach (var group in tab.Controls)
                {
                    ribbon.Items.Add(new ToolStripSeparator());
                    ribbon.Items.Add(new ToolStripLabel { Tag = group, Font = new System.Drawing.Font(Font, System.Drawing.FontStyle.Bold) });
                    foreach (var c in group.Controls)
                        if (c is ADXRibbonSplitButton sb)
                        {
                            var item = new ToolStripSplitButton { Tag = sb };
                            item.ButtonClick += (s, e) => sb.DoClick();
                            foreach (var b in sb.Controls.SelectMany(menu => menu.Controls))
                                item.DropDownItems.Add(new ToolStripMenuItem(null, null, (s, e) => b.DoClick()) { Tag = b });
                            ribbon.Items.Add(item);
                        }
                        else
                            ribbon.Items.Add(new ToolStripButton(null, null, (s, e) => c.DoClick()) { Tag = c });
                }
        }

        // Caption, Enabled and Visible follow the add-in's controls on each tick.
        static void Refresh(ToolStripItemCollection items)
        {
            foreach (ToolStripItem item in items)
            {
                if (!(item.Tag is ADXRibbonControl c)) continue;
                item.Text = c.Caption;
                item.Enabled = c.Enabled;
                item.Visible = c.Visible;
                if (item is ToolStripDropDownItem dd) Refresh(dd.DropDownItems);
            }
        }

        // The cell context menu: PropertyChanging decides each menu's visibility, OnCreate builds
        // a dynamic menu's items, then the items are shown as the add-in left them.
        void BuildContextMenu(ToolStripItemCollection items)
        {
            items.Clear();
            foreach (var cm in module.Components<ADXRibbonContextMenu>().Where(m => m.ContextMenuNames.Contains("Excel.ContextMenuCell")))
                AddItems(items, cm.Controls);
        }

        void AddItems(ToolStripItemCollection items, System.Collections.Generic.List<ADXRibbonControl> controls)
        {
            foreach (var c in controls)
            {
                if (c is ADXRibbonMenuSeparator) { items.Add(new ToolStripSeparator()); continue; }
                if (c is ADXRibbonMenu menu)
                {
                    menu.DoPropertyChanging();
                    if (!menu.Visible) continue;
                    var sub = new ToolStripMenuItem(menu.Caption);
                    sub.DropDownItems.Add("...");
                    sub.DropDownOpening += (s, e) => { sub.DropDownItems.Clear(); if (menu.Dynamic) menu.DoCreate(); AddItems(sub.DropDownItems, menu.Controls); };
                    items.Add(sub);
                }
                else if (c is ADXRibbonButton b && b.Visible)
                    items.Add(new ToolStripMenuItem(b.Caption, null, (s, e) => b.DoClick()) { Enabled = b.Enabled });
            }
        }

        // A grid selection becomes the sheet's selection (the stand-in raises the events).
        void SelectFromGrid()
        {
            if (syncing || grid.SelectedCells.Count == 0) return;
            var cells = grid.SelectedCells.Cast<DataGridViewCell>();
            var ws = (Excel.Worksheet)app.ActiveSheet;
            syncing = true;
            // Excel keeps a Ctrl-click selection as separate areas, but here the bounding block of
            // all selected cells becomes the sheet's selection, so cells lying between them are
            // selected too.
            try { ws.Range[ws.Cells[cells.Min(c => c.RowIndex) + 1, cells.Min(c => c.ColumnIndex) + 1], ws.Cells[cells.Max(c => c.RowIndex) + 1, cells.Max(c => c.ColumnIndex) + 1]].Select(); }
            finally { syncing = false; }
            formulaBar.Text = grid.CurrentCell == null ? "" : Cell(grid.CurrentCell.RowIndex, grid.CurrentCell.ColumnIndex).Formula;
        }

        // Keeps the window in step with the workbook, the ribbon and the add-in's selection.
        void Tick()
        {
            Refresh(ribbon.Items);
            var names = app.Workbooks.Cast<Excel.Workbook>().SelectMany(wb => wb.Worksheets.Cast<Excel.Worksheet>().Select(ws => wb.Name + "|" + ws.Name)).ToList();
            if (!names.SequenceEqual(tabs.Items.Cast<ToolStripItem>().Select(i => (string)i.Tag)))
            {
                tabs.Items.Clear();
                foreach (Excel.Workbook wb in app.Workbooks)
                    foreach (Excel.Worksheet ws in wb.Worksheets)
                    {
                        var sheet = ws;
                        tabs.Items.Add(new ToolStripButton(wb.Name + ": " + ws.Name, null, (s, e) => sheet.Activate()) { Tag = wb.Name + "|" + ws.Name });
                    }
            }
            var active = app.ActiveWorkbook.Name + "|" + ((Excel.Worksheet)app.ActiveSheet).Name;
            foreach (ToolStripButton t in tabs.Items) t.Checked = (string)t.Tag == active;
            if (app.Selection is Excel.Range sel && !grid.IsCurrentCellInEditMode)
            {
                var first = (Excel.Range)sel.Cells[1];
                if (grid.CurrentCell == null || grid.CurrentCell.RowIndex != first.Row - 1 || grid.CurrentCell.ColumnIndex != first.Column - 1 || grid.SelectedCells.Count != sel.Cells.Count)
                {
                    syncing = true;
                    grid.ClearSelection();
                    grid.CurrentCell = grid[first.Column - 1, first.Row - 1];
                    for (int r = 0; r < sel.Rows.Count; r++)
                        for (int c = 0; c < sel.Columns.Count; c++)
                            grid[first.Column - 1 + c, first.Row - 1 + r].Selected = true;
                    formulaBar.Text = first.Formula;
                    syncing = false;
                }
            }
            grid.Invalidate();
        }
    }
}
