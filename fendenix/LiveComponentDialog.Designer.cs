namespace fendenix
{
    partial class LiveComponentDialog
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        private System.Windows.Forms.Button btnClose;

        private System.Windows.Forms.Label ctrlErrorMsg;
        private System.Windows.Forms.DataGridView gridLive;
        private System.Windows.Forms.ImageList imageListGrid;
        private System.Windows.Forms.Button btnPushAll;
        private System.Windows.Forms.Button btnPullAll;
        private System.Windows.Forms.ToolTip toolTip;
        private System.Windows.Forms.DataGridViewImageColumn colStatusIndicator;
        private System.Windows.Forms.DataGridViewTextBoxColumn colElement;
        private System.Windows.Forms.DataGridViewTextBoxColumn colType;
        private System.Windows.Forms.DataGridViewTextBoxColumn ColName;
        private System.Windows.Forms.DataGridViewTextBoxColumn colPushLocation;
        private System.Windows.Forms.DataGridViewTextBoxColumn colPushPage;
        private System.Windows.Forms.DataGridViewTextBoxColumn colPushFolder;
        private System.Windows.Forms.DataGridViewTextBoxColumn ColPushStatus;
        private System.Windows.Forms.DataGridViewCheckBoxColumn colPushActive;
        private System.Windows.Forms.DataGridViewButtonColumn colPushDelete;
        private System.Windows.Forms.DataGridViewButtonColumn colPushSelect;
        private System.Windows.Forms.DataGridViewButtonColumn colPushFormats;
        private System.Windows.Forms.DataGridViewButtonColumn colFormulaCells;
        private System.Windows.Forms.Timer timerUpdate;


        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose( bool disposing )
        {
            if(disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose( disposing );
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(LiveComponentDialog));
            this.btnClose = new System.Windows.Forms.Button();
            this.ctrlErrorMsg = new System.Windows.Forms.Label();
            this.gridLive = new System.Windows.Forms.DataGridView();
            this.colStatusIndicator = new System.Windows.Forms.DataGridViewImageColumn();
            this.colElement = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.colType = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.ColName = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.colPushLocation = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.colPushPage = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.colPushFolder = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.ColPushStatus = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.colPushActive = new System.Windows.Forms.DataGridViewCheckBoxColumn();
            this.colPushDelete = new System.Windows.Forms.DataGridViewButtonColumn();
            this.colPushSelect = new System.Windows.Forms.DataGridViewButtonColumn();
            this.colPushFormats = new System.Windows.Forms.DataGridViewButtonColumn();
            this.colFormulaCells = new System.Windows.Forms.DataGridViewButtonColumn();
            this.imageListGrid = new System.Windows.Forms.ImageList(this.components);
            this.btnPushAll = new System.Windows.Forms.Button();
            this.btnPullAll = new System.Windows.Forms.Button();
            this.toolTip = new System.Windows.Forms.ToolTip(this.components);
            this.timerUpdate = new System.Windows.Forms.Timer(this.components);
            ((System.ComponentModel.ISupportInitialize)(this.gridLive)).BeginInit();
            this.SuspendLayout();
            // 
            // btnClose
            // 
            this.btnClose.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnClose.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnClose.Location = new System.Drawing.Point(1057, 223);
            this.btnClose.Name = "btnClose";
            this.btnClose.Size = new System.Drawing.Size(75, 24);
            this.btnClose.TabIndex = 0;
            this.btnClose.Text = "Close";
            this.btnClose.UseVisualStyleBackColor = true;
            this.btnClose.Click += new System.EventHandler(this.btnClose_Click);
            // 
            // ctrlErrorMsg
            // 
            this.ctrlErrorMsg.BackColor = System.Drawing.Color.Red;
            this.ctrlErrorMsg.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.ctrlErrorMsg.ForeColor = System.Drawing.Color.White;
            this.ctrlErrorMsg.Location = new System.Drawing.Point(4, 301);
            this.ctrlErrorMsg.Name = "ctrlErrorMsg";
            this.ctrlErrorMsg.Size = new System.Drawing.Size(637, 24);
            this.ctrlErrorMsg.TabIndex = 2;
            this.ctrlErrorMsg.Text = "ERROR TEXT";
            this.ctrlErrorMsg.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.ctrlErrorMsg.Visible = false;
            // 
            // gridLive
            // 
            this.gridLive.AllowUserToAddRows = false;
            this.gridLive.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.gridLive.AutoSizeColumnsMode = System.Windows.Forms.DataGridViewAutoSizeColumnsMode.AllCells;
            this.gridLive.AutoSizeRowsMode = System.Windows.Forms.DataGridViewAutoSizeRowsMode.AllCells;
            this.gridLive.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.gridLive.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.colStatusIndicator,
            this.colElement,
            this.colType,
            this.ColName,
            this.colPushLocation,
            this.colPushPage,
            this.colPushFolder,
            this.ColPushStatus,
            this.colPushActive,
            this.colPushDelete,
            this.colPushSelect,
            this.colPushFormats,
            this.colFormulaCells});
            this.gridLive.Location = new System.Drawing.Point(7, 7);
            this.gridLive.Name = "gridLive";
            this.gridLive.RowHeadersVisible = false;
            this.gridLive.RowTemplate.Height = 20;
            this.gridLive.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
            this.gridLive.Size = new System.Drawing.Size(1125, 210);
            this.gridLive.TabIndex = 3;
            this.gridLive.CellClick += new System.Windows.Forms.DataGridViewCellEventHandler(this.gridLive_CellClick);
            this.gridLive.CellContentClick += new System.Windows.Forms.DataGridViewCellEventHandler(this.gridLive_CellContentClick);
            this.gridLive.CellValueChanged += new System.Windows.Forms.DataGridViewCellEventHandler(this.gridLive_CellValueChanged);
            this.gridLive.DataError += new System.Windows.Forms.DataGridViewDataErrorEventHandler(this.gridLive_DataError);
            // 
            // colStatusIndicator
            // 
            this.colStatusIndicator.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.None;
            this.colStatusIndicator.Frozen = true;
            this.colStatusIndicator.HeaderText = "";
            this.colStatusIndicator.ImageLayout = System.Windows.Forms.DataGridViewImageCellLayout.Stretch;
            this.colStatusIndicator.MinimumWidth = 24;
            this.colStatusIndicator.Name = "colStatusIndicator";
            this.colStatusIndicator.ReadOnly = true;
            this.colStatusIndicator.Resizable = System.Windows.Forms.DataGridViewTriState.False;
            this.colStatusIndicator.Width = 24;
            // 
            // colElement
            // 
            this.colElement.HeaderText = "Element";
            this.colElement.Name = "colElement";
            this.colElement.ReadOnly = true;
            this.colElement.Width = 70;
            // 
            // colType
            // 
            this.colType.HeaderText = "Type";
            this.colType.Name = "colType";
            this.colType.ReadOnly = true;
            this.colType.Width = 56;
            // 
            // ColName
            // 
            this.ColName.HeaderText = "Name";
            this.ColName.Name = "ColName";
            this.ColName.Width = 60;
            // 
            // colPushLocation
            // 
            this.colPushLocation.HeaderText = "Location";
            this.colPushLocation.Name = "colPushLocation";
            this.colPushLocation.ReadOnly = true;
            this.colPushLocation.Width = 73;
            // 
            // colPushPage
            // 
            this.colPushPage.HeaderText = "Page";
            this.colPushPage.Name = "colPushPage";
            this.colPushPage.ReadOnly = true;
            this.colPushPage.Width = 57;
            // 
            // colPushFolder
            // 
            this.colPushFolder.HeaderText = "Folder";
            this.colPushFolder.Name = "colPushFolder";
            this.colPushFolder.ReadOnly = true;
            this.colPushFolder.Width = 61;
            // 
            // ColPushStatus
            // 
            this.ColPushStatus.HeaderText = "Status";
            this.ColPushStatus.MinimumWidth = 200;
            this.ColPushStatus.Name = "ColPushStatus";
            this.ColPushStatus.ReadOnly = true;
            this.ColPushStatus.Width = 200;
            // 
            // colPushActive
            // 
            this.colPushActive.HeaderText = "Active";
            this.colPushActive.Name = "colPushActive";
            this.colPushActive.Resizable = System.Windows.Forms.DataGridViewTriState.True;
            this.colPushActive.Width = 43;
            // 
            // colPushDelete
            // 
            this.colPushDelete.HeaderText = "";
            this.colPushDelete.Name = "colPushDelete";
            this.colPushDelete.ReadOnly = true;
            this.colPushDelete.Resizable = System.Windows.Forms.DataGridViewTriState.True;
            this.colPushDelete.Text = "Delete";
            this.colPushDelete.UseColumnTextForButtonValue = true;
            this.colPushDelete.Width = 5;
            // 
            // colPushSelect
            // 
            this.colPushSelect.HeaderText = "";
            this.colPushSelect.Name = "colPushSelect";
            this.colPushSelect.ReadOnly = true;
            this.colPushSelect.Text = "Select";
            this.colPushSelect.UseColumnTextForButtonValue = true;
            this.colPushSelect.Width = 5;
            // 
            // colPushFormats
            // 
            this.colPushFormats.HeaderText = "";
            this.colPushFormats.Name = "colPushFormats";
            this.colPushFormats.Resizable = System.Windows.Forms.DataGridViewTriState.True;
            this.colPushFormats.Text = "";
            this.colPushFormats.Width = 5;
            // 
            // colFormulaCells
            // 
            this.colFormulaCells.HeaderText = "";
            this.colFormulaCells.Name = "colFormulaCells";
            this.colFormulaCells.Width = 5;
            // 
            // imageListGrid
            // 
            this.imageListGrid.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageListGrid.ImageStream")));
            this.imageListGrid.TransparentColor = System.Drawing.Color.Transparent;
            this.imageListGrid.Images.SetKeyName(0, "green_charts_32.png");
            this.imageListGrid.Images.SetKeyName(1, "green_pull_32.png");
            this.imageListGrid.Images.SetKeyName(2, "green_push_32.png");
            this.imageListGrid.Images.SetKeyName(3, "green_ranges_32.png");
            this.imageListGrid.Images.SetKeyName(4, "orange_charts_32.png");
            this.imageListGrid.Images.SetKeyName(5, "orange_pull_32.png");
            this.imageListGrid.Images.SetKeyName(6, "orange_push_32.png");
            this.imageListGrid.Images.SetKeyName(7, "orange_ranges_32.png");
            this.imageListGrid.Images.SetKeyName(8, "red_charts_32.png");
            this.imageListGrid.Images.SetKeyName(9, "red_pull_32.png");
            this.imageListGrid.Images.SetKeyName(10, "red_push_32.png");
            this.imageListGrid.Images.SetKeyName(11, "red_ranges_32.png");
            // 
            // btnPushAll
            // 
            this.btnPushAll.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.btnPushAll.Location = new System.Drawing.Point(7, 224);
            this.btnPushAll.Name = "btnPushAll";
            this.btnPushAll.Size = new System.Drawing.Size(75, 23);
            this.btnPushAll.TabIndex = 4;
            this.btnPushAll.Text = "Push All";
            this.toolTip.SetToolTip(this.btnPushAll, "Push all active managed pushes with a single click.");
            this.btnPushAll.UseVisualStyleBackColor = true;
            this.btnPushAll.Click += new System.EventHandler(this.btnPushAll_Click);
            // 
            // btnPullAll
            // 
            this.btnPullAll.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.btnPullAll.Location = new System.Drawing.Point(88, 224);
            this.btnPullAll.Name = "btnPullAll";
            this.btnPullAll.Size = new System.Drawing.Size(75, 23);
            this.btnPullAll.TabIndex = 5;
            this.btnPullAll.Text = "Pull All";
            this.toolTip.SetToolTip(this.btnPullAll, "Pull all active managed pulls with a single click.");
            this.btnPullAll.UseVisualStyleBackColor = true;
            this.btnPullAll.Click += new System.EventHandler(this.btnPullAll_Click);
            // 
            // timerUpdate
            // 
            this.timerUpdate.Enabled = true;
            this.timerUpdate.Interval = 1000;
            this.timerUpdate.Tick += new System.EventHandler(this.timerUpdate_Tick);
            // 
            // LiveComponentDialog
            // 
            this.AcceptButton = this.btnClose;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.SystemColors.Window;
            this.CancelButton = this.btnClose;
            this.ClientSize = new System.Drawing.Size(1140, 253);
            this.Controls.Add(this.btnPullAll);
            this.Controls.Add(this.btnPushAll);
            this.Controls.Add(this.gridLive);
            this.Controls.Add(this.ctrlErrorMsg);
            this.Controls.Add(this.btnClose);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "LiveComponentDialog";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Manage shares";
            this.Load += new System.EventHandler(this.LiveComponentDialog_Load);
            ((System.ComponentModel.ISupportInitialize)(this.gridLive)).EndInit();
            this.ResumeLayout(false);

        }

        #endregion
    }
}
