using System;
using System.Windows.Forms;

namespace fendenix
{
    partial class PageSelectionDialog
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(PageSelectionDialog));
            this.treePages = new System.Windows.Forms.TreeView();
            this.imageListTree16 = new System.Windows.Forms.ImageList(this.components);
            this.imageListTree32 = new System.Windows.Forms.ImageList(this.components);
            this.btnCancel = new System.Windows.Forms.Button();
            this.btnOK = new System.Windows.Forms.Button();
            this.imageListTree48 = new System.Windows.Forms.ImageList(this.components);
            this.textBoxFilter = new System.Windows.Forms.TextBox();
            this.btnRefresh = new System.Windows.Forms.Button();
            this.panelPreview = new System.Windows.Forms.Panel();
            this.pictureBoxPreview = new System.Windows.Forms.PictureBox();
            this.btnNewPage = new System.Windows.Forms.Button();
            this.radioSyncFromIpp = new System.Windows.Forms.RadioButton();
            this.radioSyncFromExcel = new System.Windows.Forms.RadioButton();
            this.radioNewWorksheet = new System.Windows.Forms.RadioButton();
            this.radioSelectedRange = new System.Windows.Forms.RadioButton();
            this.panelShareType = new System.Windows.Forms.Panel();
            this.panel1 = new System.Windows.Forms.Panel();
            this.linkWhatsThis = new System.Windows.Forms.LinkLabel();
            this.checkOverwriteFormulas = new System.Windows.Forms.CheckBox();
            this.panelPreview.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxPreview)).BeginInit();
            this.panelShareType.SuspendLayout();
            this.panel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // treePages
            // 
            this.treePages.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.treePages.BackColor = System.Drawing.SystemColors.Window;
            this.treePages.ImageIndex = 0;
            this.treePages.ImageList = this.imageListTree16;
            this.treePages.Indent = 27;
            this.treePages.Location = new System.Drawing.Point(4, 24);
            this.treePages.Margin = new System.Windows.Forms.Padding(1);
            this.treePages.Name = "treePages";
            this.treePages.SelectedImageIndex = 0;
            this.treePages.ShowLines = false;
            this.treePages.ShowPlusMinus = false;
            this.treePages.ShowRootLines = false;
            this.treePages.Size = new System.Drawing.Size(438, 312);
            this.treePages.TabIndex = 1;
            this.treePages.AfterCollapse += new System.Windows.Forms.TreeViewEventHandler(this.treePages_AfterCollapse);
            this.treePages.AfterExpand += new System.Windows.Forms.TreeViewEventHandler(this.treePages_AfterExpand);
            this.treePages.AfterSelect += new System.Windows.Forms.TreeViewEventHandler(this.treePages_AfterSelect);
            this.treePages.NodeMouseClick += new System.Windows.Forms.TreeNodeMouseClickEventHandler(this.treePages_NodeMouseClick);
            // 
            // imageListTree16
            // 
            this.imageListTree16.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageListTree16.ImageStream")));
            this.imageListTree16.TransparentColor = System.Drawing.Color.Transparent;
            this.imageListTree16.Images.SetKeyName(0, "active_folder_16.png");
            this.imageListTree16.Images.SetKeyName(1, "active_about_16.png");
            this.imageListTree16.Images.SetKeyName(2, "active_folder-open_16.png");
            this.imageListTree16.Images.SetKeyName(3, "active_folder-full_16.png");
            // 
            // imageListTree32
            // 
            this.imageListTree32.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageListTree32.ImageStream")));
            this.imageListTree32.TransparentColor = System.Drawing.Color.Transparent;
            this.imageListTree32.Images.SetKeyName(0, "active_folder_32.png");
            this.imageListTree32.Images.SetKeyName(1, "active_about_32.png");
            this.imageListTree32.Images.SetKeyName(2, "active_folder-open_32.png");
            this.imageListTree32.Images.SetKeyName(3, "active_folder-full_32.png");
            // 
            // btnCancel
            // 
            this.btnCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Location = new System.Drawing.Point(353, 377);
            this.btnCancel.Margin = new System.Windows.Forms.Padding(1);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(87, 28);
            this.btnCancel.TabIndex = 8;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            // 
            // btnOK
            // 
            this.btnOK.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnOK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btnOK.Location = new System.Drawing.Point(260, 377);
            this.btnOK.Margin = new System.Windows.Forms.Padding(1);
            this.btnOK.Name = "btnOK";
            this.btnOK.Size = new System.Drawing.Size(87, 28);
            this.btnOK.TabIndex = 7;
            this.btnOK.Text = "OK";
            this.btnOK.UseVisualStyleBackColor = true;
            // 
            // imageListTree48
            // 
            this.imageListTree48.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageListTree48.ImageStream")));
            this.imageListTree48.TransparentColor = System.Drawing.Color.Transparent;
            this.imageListTree48.Images.SetKeyName(0, "active_folder_48.png");
            this.imageListTree48.Images.SetKeyName(1, "active_about_48.png");
            this.imageListTree48.Images.SetKeyName(2, "active_folder-open_48.png");
            this.imageListTree48.Images.SetKeyName(3, "active_folder-full_48.png");
            // 
            // textBoxFilter
            // 
            this.textBoxFilter.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.textBoxFilter.Location = new System.Drawing.Point(4, 4);
            this.textBoxFilter.Margin = new System.Windows.Forms.Padding(1);
            this.textBoxFilter.Name = "textBoxFilter";
            this.textBoxFilter.Size = new System.Drawing.Size(438, 20);
            this.textBoxFilter.TabIndex = 0;
            this.textBoxFilter.TextChanged += new System.EventHandler(this.textBoxFilter_TextChanged);
            this.textBoxFilter.Enter += new System.EventHandler(this.textBoxFilter_Enter);
            // 
            // btnRefresh
            // 
            this.btnRefresh.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnRefresh.Location = new System.Drawing.Point(353, 343);
            this.btnRefresh.Margin = new System.Windows.Forms.Padding(1);
            this.btnRefresh.Name = "btnRefresh";
            this.btnRefresh.Size = new System.Drawing.Size(87, 28);
            this.btnRefresh.TabIndex = 5;
            this.btnRefresh.Text = "Refresh Pages";
            this.btnRefresh.UseVisualStyleBackColor = true;
            this.btnRefresh.Click += new System.EventHandler(this.btnRefresh_Click);
            // 
            // panelPreview
            // 
            this.panelPreview.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.panelPreview.AutoScroll = true;
            this.panelPreview.Controls.Add(this.pictureBoxPreview);
            this.panelPreview.Location = new System.Drawing.Point(4, 4);
            this.panelPreview.Margin = new System.Windows.Forms.Padding(1);
            this.panelPreview.Name = "panelPreview";
            this.panelPreview.Size = new System.Drawing.Size(438, 332);
            this.panelPreview.TabIndex = 9;
            this.panelPreview.Visible = false;
            // 
            // pictureBoxPreview
            // 
            this.pictureBoxPreview.Location = new System.Drawing.Point(4, 4);
            this.pictureBoxPreview.Margin = new System.Windows.Forms.Padding(1);
            this.pictureBoxPreview.Name = "pictureBoxPreview";
            this.pictureBoxPreview.Size = new System.Drawing.Size(358, 349);
            this.pictureBoxPreview.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
            this.pictureBoxPreview.TabIndex = 0;
            this.pictureBoxPreview.TabStop = false;
            // 
            // btnNewPage
            // 
            this.btnNewPage.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnNewPage.Location = new System.Drawing.Point(260, 342);
            this.btnNewPage.Margin = new System.Windows.Forms.Padding(1);
            this.btnNewPage.Name = "btnNewPage";
            this.btnNewPage.Size = new System.Drawing.Size(87, 28);
            this.btnNewPage.TabIndex = 10;
            this.btnNewPage.Text = "New Page...";
            this.btnNewPage.UseVisualStyleBackColor = true;
            this.btnNewPage.Visible = false;
            this.btnNewPage.Click += new EventHandler(this.btnNewPage_Click);
            // 
            // radioSyncFromIpp
            // 
            this.radioSyncFromIpp.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.radioSyncFromIpp.Location = new System.Drawing.Point(6, 1);
            this.radioSyncFromIpp.Margin = new System.Windows.Forms.Padding(2);
            this.radioSyncFromIpp.Name = "radioSyncFromIpp";
            this.radioSyncFromIpp.Size = new System.Drawing.Size(134, 20);
            this.radioSyncFromIpp.TabIndex = 11;
            this.radioSyncFromIpp.TabStop = true;
            this.radioSyncFromIpp.Text = "Sync from Northwind Hub";
            this.radioSyncFromIpp.UseVisualStyleBackColor = true;
            this.radioSyncFromIpp.Visible = false;
            // 
            // radioSyncFromExcel
            // 
            this.radioSyncFromExcel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.radioSyncFromExcel.Location = new System.Drawing.Point(6, 18);
            this.radioSyncFromExcel.Margin = new System.Windows.Forms.Padding(2);
            this.radioSyncFromExcel.Name = "radioSyncFromExcel";
            this.radioSyncFromExcel.Size = new System.Drawing.Size(133, 22);
            this.radioSyncFromExcel.TabIndex = 12;
            this.radioSyncFromExcel.TabStop = true;
            this.radioSyncFromExcel.Text = "Sync from Excel";
            this.radioSyncFromExcel.UseVisualStyleBackColor = true;
            this.radioSyncFromExcel.Visible = false;
            // 
            // radioNewWorksheet
            // 
            this.radioNewWorksheet.AutoSize = true;
            this.radioNewWorksheet.Checked = true;
            this.radioNewWorksheet.Location = new System.Drawing.Point(4, 21);
            this.radioNewWorksheet.Margin = new System.Windows.Forms.Padding(1);
            this.radioNewWorksheet.Name = "radioNewWorksheet";
            this.radioNewWorksheet.Size = new System.Drawing.Size(102, 17);
            this.radioNewWorksheet.TabIndex = 3;
            this.radioNewWorksheet.TabStop = true;
            this.radioNewWorksheet.Text = "New Worksheet";
            this.radioNewWorksheet.UseVisualStyleBackColor = true;
            // 
            // radioSelectedRange
            // 
            this.radioSelectedRange.AutoSize = true;
            this.radioSelectedRange.Location = new System.Drawing.Point(4, 3);
            this.radioSelectedRange.Margin = new System.Windows.Forms.Padding(1);
            this.radioSelectedRange.Name = "radioSelectedRange";
            this.radioSelectedRange.Size = new System.Drawing.Size(102, 17);
            this.radioSelectedRange.TabIndex = 2;
            this.radioSelectedRange.TabStop = true;
            this.radioSelectedRange.Text = "Selected Range";
            this.radioSelectedRange.UseVisualStyleBackColor = true;
            this.radioSelectedRange.CheckedChanged += new System.EventHandler(this.radioSelectedRange_CheckedChanged);
            // 
            // panelShareType
            // 
            this.panelShareType.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.panelShareType.Controls.Add(this.radioSyncFromIpp);
            this.panelShareType.Controls.Add(this.radioSyncFromExcel);
            this.panelShareType.Location = new System.Drawing.Point(116, 343);
            this.panelShareType.Margin = new System.Windows.Forms.Padding(2);
            this.panelShareType.Name = "panelShareType";
            this.panelShareType.Size = new System.Drawing.Size(141, 45);
            this.panelShareType.TabIndex = 13;
            // 
            // panel1
            // 
            this.panel1.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.panel1.Controls.Add(this.radioSelectedRange);
            this.panel1.Controls.Add(this.radioNewWorksheet);
            this.panel1.Location = new System.Drawing.Point(2, 343);
            this.panel1.Margin = new System.Windows.Forms.Padding(2);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(110, 45);
            this.panel1.TabIndex = 14;
            // 
            // linkWhatsThis
            // 
            this.linkWhatsThis.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.linkWhatsThis.AutoSize = true;
            this.linkWhatsThis.Location = new System.Drawing.Point(192, 393);
            this.linkWhatsThis.Name = "linkWhatsThis";
            this.linkWhatsThis.Size = new System.Drawing.Size(65, 13);
            this.linkWhatsThis.TabIndex = 15;
            this.linkWhatsThis.TabStop = true;
            this.linkWhatsThis.Text = "What\'s this?";
            this.linkWhatsThis.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.linkWhatsThis_LinkClicked);
            // 
            // checkOverwriteFormulas
            // 
            this.checkOverwriteFormulas.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.checkOverwriteFormulas.AutoSize = true;
            this.checkOverwriteFormulas.Location = new System.Drawing.Point(6, 390);
            this.checkOverwriteFormulas.Name = "checkOverwriteFormulas";
            this.checkOverwriteFormulas.Size = new System.Drawing.Size(113, 17);
            this.checkOverwriteFormulas.TabIndex = 16;
            this.checkOverwriteFormulas.Text = "Overwrite formulas";
            this.checkOverwriteFormulas.UseVisualStyleBackColor = true;
            this.checkOverwriteFormulas.Visible = false;
            // 
            // PageSelectionDialog
            // 
            this.AcceptButton = this.btnOK;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.SystemColors.Window;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new System.Drawing.Size(446, 411);
            this.Controls.Add(this.checkOverwriteFormulas);
            this.Controls.Add(this.linkWhatsThis);
            this.Controls.Add(this.panel1);
            this.Controls.Add(this.panelShareType);
            this.Controls.Add(this.treePages);
            this.Controls.Add(this.btnNewPage);
            this.Controls.Add(this.panelPreview);
            this.Controls.Add(this.btnRefresh);
            this.Controls.Add(this.textBoxFilter);
            this.Controls.Add(this.btnOK);
            this.Controls.Add(this.btnCancel);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Margin = new System.Windows.Forms.Padding(1);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.MinimumSize = new System.Drawing.Size(462, 250);
            this.Name = "PageSelectionDialog";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Choose a white board...";
            this.Load += new System.EventHandler(this.PageSelectionDialog_Load);
            this.panelPreview.ResumeLayout(false);
            this.panelPreview.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxPreview)).EndInit();
            this.panelShareType.ResumeLayout(false);
            this.panel1.ResumeLayout(false);
            this.panel1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.TreeView treePages;
        private System.Windows.Forms.Button btnCancel;
        private System.Windows.Forms.Button btnOK;
        private System.Windows.Forms.ImageList imageListTree32;
        private System.Windows.Forms.ImageList imageListTree16;
        private System.Windows.Forms.ImageList imageListTree48;
        private System.Windows.Forms.TextBox textBoxFilter;
        private System.Windows.Forms.Button btnRefresh;
        private System.Windows.Forms.Panel panelPreview;
        private System.Windows.Forms.PictureBox pictureBoxPreview;
        private Button btnNewPage;
        private RadioButton radioSyncFromIpp;
        private RadioButton radioSyncFromExcel;
        private RadioButton radioNewWorksheet;
        private RadioButton radioSelectedRange;
        private Panel panelShareType;
        private Panel panel1;
        private LinkLabel linkWhatsThis;
        private CheckBox checkOverwriteFormulas;
    }
}
