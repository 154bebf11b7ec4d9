/*
 * Shows every live component from LiveComponentManager in a grid, one row per component, with the
 * component object kept in the row's Tag. Load assesses all components and then fills the rows.
 * Cell clicks and edits go to the tagged component: manual action, post-manage action, delete,
 * select, rename and activation. A one-second timer and the Push All and Pull All buttons refresh
 * the status text from each component. After the dialog closes, the caller can read Selected,
 * which is set only by a post-manage action click.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace fendenix
{
    public partial class LiveComponentDialog : Form
    {
        /// <summary>
        /// These indexes must match the column order set in the designer: 0 is the status image, 3
        /// Name, 7 Status, 8 Active, 9 Delete, 10 Select, 11 the formats button column and 12 the
        /// formula cells button column.
        /// </summary>
        const int COLUMN_STATUS = 0;
        const int COLUMN_NAME = 3;
        const int COLUMN_IPP_STATUS = 7;
        const int COLUMN_ACTIVE = 8;
        const int COLUMN_ACTION = 11;
        const int COLUMN_DELETE = 9;
        const int COLUMN_SELECT = 10;
        const int COLUMN_POST_ACTION = 12;

        /// <summary>
        /// Selected starts as null, so a caller that finds it null after closing knows no
        /// post-manage action was chosen.
        /// </summary>
        public LiveComponentDialog(bool selectLast = true)
        {
            Selected = null;
            InitializeComponent();

            SelectLast = selectLast;
        }

        private bool SelectLast
        {
            get;
            set;
        }

        private void LiveComponentDialog_Load(object sender, EventArgs e)
        {
            // Clearing first keeps rows from doubling if Load runs again.
            gridLive.Rows.Clear();

            LiveComponentManager.AssessAll(false);
            DataGridViewRow row = null;
            foreach (LiveComponent lc in LiveComponentManager.LiveComponents)
            {
                // Rows.Add returns the new row's index, and the values are given in column order,
                // so the manual action caption lands in column 11 and the post-manage caption in
                // column 12.
                row = gridLive.Rows[gridLive.Rows.Add("", lc.IpushPullOperation, lc.IpushPullType, lc.Name, lc.ExcelLocation(true),
                    lc.PageName, lc.FolderName, lc.StatusMessage, lc.Active, "", "", lc.ManualActionCaption, lc.PostManageActionCaption)];
                row.Tag = lc;
                SetImage(row, lc.DisplayImageIndex);
                row.Cells[COLUMN_STATUS].ToolTipText = lc.ExcelType;
                HideUnusedButtons(row);
            }
            gridLive.ClearSelection();
            // After the loop, row holds the last row added. With no components it stays null and
            // nothing is selected.
            if (SelectLast && row != null)
            {
                row.Selected = true;
            }

        }

        /// <summary>
        /// Any button cell whose caption is empty gets a 300-pixel left padding. This pushes the
        /// button out of view in a normally sized cell.
        /// </summary>
        private void HideUnusedButtons(DataGridViewRow row)
        {
            if (string.IsNullOrEmpty(row.Cells[COLUMN_ACTION].Value as string))
            {
                row.Cells[COLUMN_ACTION].Style.Padding = new Padding(300, 0, 0, 0);
            }
            if (string.IsNullOrEmpty(row.Cells[COLUMN_POST_ACTION].Value as string))
            {
                row.Cells[COLUMN_POST_ACTION].Style.Padding = new Padding(300, 0, 0, 0);
            }
        }

        private void btnClose_Click(object sender, EventArgs e)
        {
            Close();
        }

        private void SetImage(DataGridViewRow row, int imageIndex)
        {
            row.Cells[COLUMN_STATUS].Value = imageListGrid.Images[imageIndex];
        }




        private void gridLive_CellClick(object sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex < 0)
            {
                return;
            }
            // Button columns here react through CellClick, so any click in the cell triggers them,
            // not only a click on the button itself.
            if (e.ColumnIndex == COLUMN_ACTION)
            {
                DataGridViewRow row = gridLive.Rows[e.RowIndex];
                LiveComponent lc = (LiveComponent)row.Tag;
                lc.ManualAction(null);
                row.Cells[COLUMN_IPP_STATUS].Value = lc.StatusMessage;
            }
            else if (e.ColumnIndex == COLUMN_POST_ACTION)
            {
                DataGridViewRow row = gridLive.Rows[e.RowIndex];
                // An empty caption means the button was hidden by HideUnusedButtons, so the click
                // is ignored.
                if (!string.IsNullOrEmpty(row.Cells[COLUMN_POST_ACTION].Value as string))
                {
                    LiveComponent lc = (LiveComponent)row.Tag;
                    Selected = lc;
                    Close();
                }

            }
            else if (e.ColumnIndex == COLUMN_DELETE)
            {
                LiveComponent lc = (LiveComponent)gridLive.Rows[e.RowIndex].Tag;
                // The row goes before lc.Remove() runs, so the grid no longer points at the
                // removed component.
                gridLive.Rows.RemoveAt(e.RowIndex);
                lc.Remove();
            }
            else if (e.ColumnIndex == COLUMN_SELECT)
            {
                LiveComponent lc = (LiveComponent)gridLive.Rows[e.RowIndex].Tag;
                lc.Select();
            }
        }

        internal LiveComponent Selected { get; private set; }

        private void gridLive_CellContentClick(object sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex < 0)
            {
                return;
            }
            if (e.ColumnIndex == COLUMN_ACTIVE)
            {
                // note: Must accept the value of the checkbox before it is rejected next time there is a show stopping error
                gridLive.EndEdit();
            }
        }

        private void ClearErrorMsg()
        {
            ctrlErrorMsg.Visible = false;
        }

        private void ShowErrorMsg(string msg)
        {
            ctrlErrorMsg.Text = msg;
            ctrlErrorMsg.Visible = true;
        }

        private void gridLive_CellValueChanged(object sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex < 0)
            {
                return;
            }
            if (e.ColumnIndex == COLUMN_NAME)
            {
                LiveComponent lc = (LiveComponent)gridLive.Rows[e.RowIndex].Tag;
                string value = gridLive.Rows[e.RowIndex].Cells[e.ColumnIndex].Value as string;
                if (!string.IsNullOrEmpty(value))
                {
                    lc.Name = value;
                }

            }
            else if (e.ColumnIndex == COLUMN_ACTIVE)
            {
                DataGridViewCheckBoxCell cell = (DataGridViewCheckBoxCell)gridLive.Rows[e.RowIndex].Cells[e.ColumnIndex];
                // Turning a component on can be vetoed. This happens when updates are not paused
                // and the connected-state warning returns false. Setting the cell back to false
                // raises this handler again with false, which then sets lc.Active to false and
                // refreshes the image.
                bool checkState = (bool)cell.Value;
                LiveComponent lc = (LiveComponent)gridLive.Rows[e.RowIndex].Tag;
                if (checkState && !Common.Instance.API.PauseAllUpdates && !lc.Manager.ConnectedStateChangeWarning(false))
                {
                    cell.Value = !checkState;
                    return;
                }
                lc.Active = checkState;
                SetImage(gridLive.Rows[e.RowIndex], lc.DisplayImageIndex);
            }
        }

        /// <summary>
        /// Rows without a LiveComponent tag are skipped.
        /// </summary>
        private void UpdateStatusColumn()
        {
            foreach (DataGridViewRow row in gridLive.Rows)
            {
                LiveComponent lc = row.Tag as LiveComponent;
                if (lc != null)
                {
                    row.Cells[COLUMN_IPP_STATUS].Value = lc.StatusMessage;
                }
            }
        }

        private void btnPushAll_Click(object sender, EventArgs e)
        {
            ManualPushManager.Instance.PushAllActive();
            UpdateStatusColumn();
        }

        private void btnPullAll_Click(object sender, EventArgs e)
        {
            ManualPullManager.Instance.PullAllActive();
            UpdateStatusColumn();
        }

        private void gridLive_DataError(object sender, DataGridViewDataErrorEventArgs e)
        {
        }

        /// <summary>
        /// Runs every 1000 ms, since the designer enables the timer at start. It keeps each row's
        /// status text and image in step with its component while the dialog is open.
        /// </summary>
        private void timerUpdate_Tick(object sender, EventArgs e)
        {
            foreach (DataGridViewRow row in gridLive.Rows)
            {
                LiveComponent lc = row.Tag as LiveComponent;
                row.Cells[COLUMN_IPP_STATUS].Value = lc.StatusMessage;
                SetImage(row, lc.DisplayImageIndex);
            }
        }
    }
}
