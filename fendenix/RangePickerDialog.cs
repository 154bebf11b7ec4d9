/*
 * A small dialog in which the user picks a cell with a RangePicker and confirms it for one of
 * three modes. Push and Pull pass the original range, the picked text and a page to the ribbon's
 * InsertLivePush or InsertLivePull, while Share adds the picked cells to a shared range and may
 * then ask the ribbon to show its manage dialog. While the form is open it listens to the host's
 * SheetSelectionChange to keep the original range selected next to each new selection, and Cancel
 * reselects that original range.
 */
using System;
using System.Windows.Forms;
using Excel = Microsoft.Office.Interop.Excel;
using System.Reflection;
using ixverio;
using fendenix.Properties;


namespace fendenix
{
    partial class RangePickerDialog : Form
    {

        private Excel.Application _hostApplication;
        public Excel.Application HostApplication { get { return _hostApplication; } }

        private String _selectedRange;
        private Page _selectedPage;



        private SharedRange _selectedShare;
        private bool _displayManageDialog;


        /// <summary>
        /// The parameterless constructor leaves this at Push; the other constructors set it.
        /// </summary>
        private Mode _mode;

        public enum Mode
        {
            Push = 0,
            Pull = 1,
            Share = 2
        }



        public RangePickerDialog()
       : base()
        {

            InitializeComponent();

        }

        /// <summary>
        /// Share mode has no original range, so selections are not combined and Cancel restores
        /// nothing.
        /// </summary>
        public RangePickerDialog(Excel.Application hostApplication, SharedRange share, bool displayManageDialog = false)
            : this()
        {

            _mode = Mode.Share;
            _selectedShare = share;
            _hostApplication = hostApplication;
            _displayManageDialog = displayManageDialog;

        }

        public RangePickerDialog(Excel.Application hostApplication, string selectedRange, Page selectedPage, Mode mode)
       : this()
        {
            _selectedRange = selectedRange;
            _selectedPage = selectedPage;
            _hostApplication = hostApplication;
            _mode = mode;
        }




        /// <summary>
        /// Adds the original range to each new selection on the sheet. For example, clicking $D$5
        /// with an original range of $A$1:$B$2 selects $D$5,$A$1:$B$2. Events are switched off
        /// around Select so the selection it makes does not raise this handler again, and they are
        /// switched back on in finally even if Select fails.
        /// </summary>
        private void HostApplication_SheetSelectionChange(object Sh, Excel.Range Target)
        {
            try
            {
                _hostApplication.EnableEvents = false;

                String selectedRange = Target.get_Address(Type.Missing, Type.Missing, Excel.XlReferenceStyle.xlA1, Type.Missing, Type.Missing);

                Excel.Worksheet ws = Sh as Excel.Worksheet;

                string rangeToSelect = selectedRange;
                if (!string.IsNullOrEmpty(_selectedRange))
                {
                    rangeToSelect = selectedRange + "," + _selectedRange;
                }

                ws.Range[rangeToSelect].Select();


            }
            catch (Exception ex)
            {
                log.Error(ex);
            }
            finally
            {
                _hostApplication.EnableEvents = true;
            }
        }

        /// <summary>
        /// Needs a host application supplied by one of the parameterized constructors; handing it
        /// to the picker records the active sheet name.
        /// </summary>
        private void RangePickerDialog_Load(object sender, EventArgs e)
        {
            ctrlCellPicker.HostApplication = _hostApplication;
            _hostApplication.SheetSelectionChange += HostApplication_SheetSelectionChange;
        }

        private void RangePickerDialog_FormClosing(object sender, FormClosingEventArgs e)
        {
            _hostApplication.SheetSelectionChange -= HostApplication_SheetSelectionChange;
        }

        private void btnOk_Click(object sender, EventArgs e)
        {
            // Each mode sends the picker's text on; Share may also reopen the manage dialog before
            // the form closes.
            if (_mode == Mode.Push)
            {
                iPushPullRibbon.CurrentInstance.InsertLivePush(_selectedRange, ctrlCellPicker.Text, _selectedPage);

            }
            else if (_mode == Mode.Pull)
            {
                iPushPullRibbon.CurrentInstance.InsertLivePull(_selectedRange, ctrlCellPicker.Text, _selectedPage);

            }
            else if (_mode == Mode.Share)
            {
                SharedRangeManager.Instance.AddFormulaCells(_selectedShare, ctrlCellPicker.Text);

                DisplayManageDialog();

            }

            this.Close();


        }

        private void DisplayManageDialog()
        {
            if (_displayManageDialog == true)
            {
                // Display the share ribbon
                iPushPullRibbon.CurrentInstance.SendMessage(LiveComponentManager.SHOWDIALOG);             
            }
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            // cancelled so set the selection back to the original 
            if (!string.IsNullOrEmpty(_selectedRange))
            {
                iPushPullRibbon.CurrentInstance.SelectThisRange(_selectedRange);
            }

            if (_mode == Mode.Share)
            {
                DisplayManageDialog();
            }

            this.Close();
        }

        private void ctrlCellPicker_TextChanged(object sender, EventArgs e)
        {

            // Push and Pull need a non-blank cell before OK is enabled, while in Share mode OK
            // stays enabled even for empty text.
            if (_mode != Mode.Share)
            {

                if (string.IsNullOrWhiteSpace(ctrlCellPicker.Text) == false)
                {
                    btnOk.Enabled = true;
                }
                else
                {
                    btnOk.Enabled = false;
                }
            }
            else
            {
                {
                    // range is optional so always true
                    btnOk.Enabled = true;
                }

            }
        }


        // Logging:
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(
                              System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Button btnOk;
        private System.Windows.Forms.Button btnCancel;
        private RangePicker ctrlCellPicker;
        private System.Windows.Forms.Label labelMain;
        private System.Windows.Forms.ToolTip toolTipPushPull;

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(RangePickerDialog));
            this.btnOk = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.labelMain = new System.Windows.Forms.Label();
            this.toolTipPushPull = new System.Windows.Forms.ToolTip(this.components);
            this.ctrlCellPicker = new fendenix.RangePicker();
            this.SuspendLayout();
            // 
            // btnOk
            // 
            this.btnOk.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnOk.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btnOk.Location = new System.Drawing.Point(103, 52);
            this.btnOk.Margin = new System.Windows.Forms.Padding(2);
            this.btnOk.Name = "btnOk";
            this.btnOk.Size = new System.Drawing.Size(53, 25);
            this.btnOk.TabIndex = 0;
            this.btnOk.Text = "OK";
            this.btnOk.UseVisualStyleBackColor = true;
            this.btnOk.Click += new System.EventHandler(this.btnOk_Click);
            // 
            // btnCancel
            // 
            this.btnCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Location = new System.Drawing.Point(163, 52);
            this.btnCancel.Margin = new System.Windows.Forms.Padding(2);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(53, 25);
            this.btnCancel.TabIndex = 1;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            // 
            // labelMain
            // 
            this.labelMain.AutoSize = true;
            this.labelMain.Location = new System.Drawing.Point(10, 6);
            this.labelMain.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.labelMain.Name = "labelMain";
            this.labelMain.Size = new System.Drawing.Size(150, 13);
            this.labelMain.TabIndex = 3;
            this.labelMain.Text = "Choose a cell for your function";
            // 
            // toolTipPushPull
            // 
            this.toolTipPushPull.ToolTipIcon = System.Windows.Forms.ToolTipIcon.Info;
            this.toolTipPushPull.ToolTipTitle = global::fendenix.Properties.Resources.IPP_XLL_WHITE_LABEL_SYSTEM_NAME;
            // 
            // ctrlCellPicker
            // 
            this.ctrlCellPicker.HelpControl = null;
            this.ctrlCellPicker.HelpText = null;
            this.ctrlCellPicker.HostApplication = null;
            this.ctrlCellPicker.Location = new System.Drawing.Point(12, 25);
            this.ctrlCellPicker.Margin = new System.Windows.Forms.Padding(2);
            this.ctrlCellPicker.Name = "ctrlCellPicker";
            this.ctrlCellPicker.Size = new System.Drawing.Size(204, 20);
            this.ctrlCellPicker.TabIndex = 2;
            this.ctrlCellPicker.TextChanged += new System.EventHandler(this.ctrlCellPicker_TextChanged);
            // 
            // RangePickerDialog
            // 
            this.AcceptButton = this.btnOk;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.SystemColors.Window;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new System.Drawing.Size(227, 86);
            this.Controls.Add(this.labelMain);
            this.Controls.Add(this.ctrlCellPicker);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.btnOk);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Margin = new System.Windows.Forms.Padding(2);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "RangePickerDialog";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Choose cell...";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.RangePickerDialog_FormClosing);
            this.Load += new System.EventHandler(this.RangePickerDialog_Load);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion
     
    }
}
