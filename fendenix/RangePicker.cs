/*
 * A text box with a button inside it that fills itself with the address of the cells selected in
 * the host Excel application while it has the focus. Entering the box attaches a handler to the
 * host's SheetSelectionChange, and leaving it detaches that handler, so only the focused picker
 * reacts. The button, or Return while collapsed, toggles between the normal layout and a collapsed
 * one, in which the picker alone fills its parent's client area and every other control is hidden.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;

using System.Drawing;

using Excel = Microsoft.Office.Interop.Excel;


namespace fendenix
{
    partial class RangePicker : TextBox
    {
        /// <summary>
        /// Null until HostApplication is set, and while it is null Enter and Leave attach nothing.
        /// </summary>
        Excel.Application _hostApplication;
        Button _button;
        public RangePicker()
        {
            InitializeComponent();
            _button = new Button();
            _button.Cursor = Cursors.Default;
            _button.SizeChanged += (o, e) => { OnResize(e); };
            _button.BackColor = System.Drawing.SystemColors.Control;
            _button.Image = global::fendenix.Properties.Resources.IMG_PICK_FROM_SHEET;
            this.Controls.Add(_button);
            ButtonClick += new EventHandler(button_Click);
            Enter += new EventHandler(RangePicker_Enter);
            Leave += new EventHandler(RangePicker_Leave);
            KeyPress += new KeyPressEventHandler(RangePicker_KeyPress);

            // Starts in the normal layout, where every key press passes through unchanged.
            Expanded = true;

            _button.TabStop = false;

        }

        /// <summary>
        /// Forwards subscriptions straight to the inner button, so a caller's handlers run
        /// alongside button_Click.
        /// </summary>
        public event EventHandler ButtonClick
        {
            add { _button.Click += value; }
            remove { _button.Click -= value; }
        }

        /// <summary>
        /// Return toggles the layout only while collapsed; in the normal layout no key is marked
        /// handled.
        /// </summary>
        void RangePicker_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (Expanded == true)
            {
                e.Handled = false;
                return;
            }


            // Return key has been pressed, expand/contract dialog
            if (e.KeyChar == '\r')
            {
                e.Handled = true;
                ExpandOrContract();

            }
        }

        private string SheetName
        {
            get;
            set;
        }

        /// <summary>
        /// Storing the application also records the active worksheet's name, which later decides
        /// whether picked addresses get a sheet prefix. If the active sheet is not a worksheet, the
        /// previous SheetName stays; if reading it throws, SheetName becomes empty.
        /// </summary>
        public Excel.Application HostApplication
        {
            set
            {
                _hostApplication = value;
                
                try
                {
                    Excel.Worksheet ws = _hostApplication.ActiveSheet as Excel.Worksheet;
                    if (ws != null)
                    {
                        SheetName = ws.Name;
                    }
                }
                catch (Exception)
                {
                    SheetName = "";

                }

            }
            get
            {
                return _hostApplication;
            }
        }

        /// <summary>
        /// While the picker has the focus, cells selected in the host fill it.
        /// </summary>
        private void RangePicker_Enter(object sender, EventArgs e)
        {
            if (_hostApplication != null)
            {
                _hostApplication.SheetSelectionChange += HostApplication_SheetSelectionChange;
            }
        }

        private void RangePicker_Leave(object sender, EventArgs e)
        {
            if (_hostApplication != null)
            {
                _hostApplication.SheetSelectionChange -= HostApplication_SheetSelectionChange;
            }
        }

        private void HostApplication_SheetActivate(object Sh)
        {
        }

        /// <summary>
        /// Reads the application's Selection rather than Target and writes its A1 address into the
        /// box, falling back to #REF! when the sheet or selection is not a worksheet range or
        /// reading it fails. Example: selecting B2:C4 on sheet Data while SheetName is Input gives
        /// 'Data'!$B$2:$C$4, while on Input itself it gives $B$2:$C$4.
        /// </summary>
        private void HostApplication_SheetSelectionChange(object Sh, Excel.Range Target)
        {
            string selectedRange = "#REF!";

            try
            {
                Excel.Worksheet ws = Sh as Excel.Worksheet;
                if (ws != null)
                {
                    // Get the selection
                    Excel.Range range = HostApplication.Selection as Excel.Range;
                    if (range != null)
                    {
                        // Set the edit box accordingly.
                        if (ws.Name != SheetName)
                        {

                            selectedRange = "'" + ws.Name + "'!" + range.get_Address(Type.Missing, Type.Missing, Excel.XlReferenceStyle.xlA1, Type.Missing, Type.Missing);
                        }
                        else
                        {

                            selectedRange = range.get_Address(Type.Missing, Type.Missing, Excel.XlReferenceStyle.xlA1, Type.Missing, Type.Missing);
                        }
                    }
                }
            }
            catch
            {
                // Bury the exception, since it will happen if you select a
                // chart sheet.

            }
            finally
            {
                // Runs on every path, so the box always shows a result, and Focus takes the focus
                // back after the user clicked into the sheet.
                Text = selectedRange;
                Focus();
            }
        }


        /// <summary>
        /// True for the normal layout, false while the picker alone fills its parent.
        /// </summary>
        private bool Expanded
        {
            get;
            set;
        }


        /// <summary>
        /// This and the next two hold a snapshot taken when collapsing and restored when expanding.
        /// </summary>
        private System.Drawing.Size OriginalSize
        {
            get;
            set;
        }

        private System.Drawing.Point OriginalLocation
        {

            get;
            set;
        }

        private System.Drawing.Size OriginalFormSize
        {

            get;
            set;
        }

        private void ExpandOrContract()
        {
            // Restores the saved layout and shows the other controls again.
            if (Expanded == false)
            {

                this.Location = OriginalLocation;
                this.Size = OriginalSize;

                this.Parent.ClientSize = OriginalFormSize;

                foreach (Control c in Parent.Controls)
                {
                    if (c != this)
                    {
                        c.Show();
                    }
                }

                Expanded = true;
            }
            else
            {

                // Saves the layout first, then moves the picker to the top-left corner at the
                // parent's full width and shrinks the parent's client area to the picker's size.
                OriginalSize = this.Size;

                OriginalLocation = this.Location;

                OriginalFormSize = Parent.ClientSize;

                this.Location = new Point(0, 0);

                this.Width = Parent.ClientSize.Width;
                
                this.Parent.ClientSize = this.Size;


                foreach (Control c in Parent.Controls)
                {
                    if (c != this)
                    {
                        c.Hide();
                    }
                }

                Expanded = false;
            }
        }
        



        private void button_Click(object sender, EventArgs e)
        {
            ExpandOrContract();
        }

        public Button Button
        {
            get
            {
                return _button;
            }
        }

        public Control HelpControl
        {
            get;
            set;
        }


        public string HelpText
        {
            get;
            set;
        }

        /// <summary>
        /// Keeps the button square, two pixels taller than the client height, flush right and one
        /// pixel above the top. For example, a client height of 18 gives a 20 by 20 button at x
        /// equal to the width minus 20. The message then carries the button width in the upper 16
        /// bits of its last argument.
        /// </summary>
        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            _button.Size = new Size(ClientSize.Height + 2, ClientSize.Height + 2);
            _button.Location = new Point(this.ClientSize.Width - _button.Width, -1);
            NativeMethods.SendMessage(this.Handle, 0xd3, (IntPtr)2, (IntPtr)(_button.Width << 16));
        }


        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
     
        #region Component Designer generated code
        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;


        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            // 
            // RangePicker
            // 
            this.ResumeLayout(false);

        }

        #endregion
    }


}
