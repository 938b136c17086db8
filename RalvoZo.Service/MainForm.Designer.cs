namespace RalvoZo.Service
{
    partial class MainForm
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
            this.WorkersList = new System.Windows.Forms.ListView();
            this.wkDescription = new System.Windows.Forms.ColumnHeader();
            this.wkSuccessCount = new System.Windows.Forms.ColumnHeader();
            this.wkErrorCount = new System.Windows.Forms.ColumnHeader();
            this.wkState = new System.Windows.Forms.ColumnHeader();
            this.ActivityIcons = new System.Windows.Forms.ImageList(this.components);
            this.trayIcon = new System.Windows.Forms.NotifyIcon(this.components);
            this.MainContainer = new System.Windows.Forms.SplitContainer();
            this.LoggerBox = new System.Windows.Forms.TextBox();
            this.WorkersListContextMenu = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.WorkerPauseMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.WorkerResumeMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.MainContainer.Panel1.SuspendLayout();
            this.MainContainer.Panel2.SuspendLayout();
            this.MainContainer.SuspendLayout();
            this.WorkersListContextMenu.SuspendLayout();
            this.SuspendLayout();
            // 
            // WorkersList
            // 
            this.WorkersList.Activation = System.Windows.Forms.ItemActivation.OneClick;
            this.WorkersList.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.wkDescription,
            this.wkSuccessCount,
            this.wkErrorCount,
            this.wkState});
            this.WorkersList.Dock = System.Windows.Forms.DockStyle.Fill;
            this.WorkersList.FullRowSelect = true;
            this.WorkersList.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.Nonclickable;
            this.WorkersList.HoverSelection = true;
            this.WorkersList.Location = new System.Drawing.Point(3, 3);
            this.WorkersList.MultiSelect = false;
            this.WorkersList.Name = "WorkersList";
            this.WorkersList.Size = new System.Drawing.Size(628, 386);
            this.WorkersList.SmallImageList = this.ActivityIcons;
            this.WorkersList.Sorting = System.Windows.Forms.SortOrder.Ascending;
            this.WorkersList.TabIndex = 0;
            this.WorkersList.UseCompatibleStateImageBehavior = false;
            this.WorkersList.View = System.Windows.Forms.View.Details;
            this.WorkersList.MouseClick += new System.Windows.Forms.MouseEventHandler(this.WorkersList_MouseClick);
            // 
            // wkDescription
            // 
            this.wkDescription.Text = "Description";
            this.wkDescription.Width = 355;
            // 
            // wkSuccessCount
            // 
            this.wkSuccessCount.Text = "Success";
            this.wkSuccessCount.Width = 95;
            // 
            // wkErrorCount
            // 
            this.wkErrorCount.Text = "Errors";
            this.wkErrorCount.Width = 95;
            // 
            // wkState
            // 
            this.wkState.Text = "State";
            this.wkState.Width = 78;
            // 
            // ActivityIcons
            // 
            this.ActivityIcons.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("ActivityIcons.ImageStream")));
            this.ActivityIcons.TransparentColor = System.Drawing.Color.Transparent;
            this.ActivityIcons.Images.SetKeyName(0, "BulletBlack.png");
            this.ActivityIcons.Images.SetKeyName(1, "BulletGreen.png");
            this.ActivityIcons.Images.SetKeyName(2, "BulletRed.png");
            // 
            // trayIcon
            // 
            this.trayIcon.Icon = ((System.Drawing.Icon)(resources.GetObject("trayIcon.Icon")));
            this.trayIcon.Text = "RalvoZo Status";
            this.trayIcon.Visible = true;
            this.trayIcon.MouseClick += new System.Windows.Forms.MouseEventHandler(this.trayIcon_MouseClick);
            // 
            // MainContainer
            // 
            this.MainContainer.Dock = System.Windows.Forms.DockStyle.Fill;
            this.MainContainer.Location = new System.Drawing.Point(0, 0);
            this.MainContainer.Name = "MainContainer";
            this.MainContainer.Orientation = System.Windows.Forms.Orientation.Horizontal;
            // 
            // MainContainer.Panel1
            // 
            this.MainContainer.Panel1.AccessibleName = "";
            this.MainContainer.Panel1.Controls.Add(this.WorkersList);
            this.MainContainer.Panel1.Padding = new System.Windows.Forms.Padding(3);
            this.MainContainer.Panel1MinSize = 120;
            // 
            // MainContainer.Panel2
            // 
            this.MainContainer.Panel2.Controls.Add(this.LoggerBox);
            this.MainContainer.Panel2.Padding = new System.Windows.Forms.Padding(3, 0, 3, 3);
            this.MainContainer.Panel2Collapsed = true;
            this.MainContainer.Panel2MinSize = 40;
            this.MainContainer.Size = new System.Drawing.Size(634, 392);
            this.MainContainer.SplitterDistance = 347;
            this.MainContainer.SplitterWidth = 5;
            this.MainContainer.TabIndex = 1;
            this.MainContainer.TabStop = false;
            // 
            // LoggerBox
            // 
            this.LoggerBox.AcceptsReturn = true;
            this.LoggerBox.BackColor = System.Drawing.SystemColors.Window;
            this.LoggerBox.CausesValidation = false;
            this.LoggerBox.Dock = System.Windows.Forms.DockStyle.Fill;
            this.LoggerBox.Location = new System.Drawing.Point(3, 0);
            this.LoggerBox.Multiline = true;
            this.LoggerBox.Name = "LoggerBox";
            this.LoggerBox.ReadOnly = true;
            this.LoggerBox.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.LoggerBox.Size = new System.Drawing.Size(628, 37);
            this.LoggerBox.TabIndex = 0;
            this.LoggerBox.TabStop = false;
            // 
            // WorkersListContextMenu
            // 
            this.WorkersListContextMenu.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.WorkerPauseMenuItem,
            this.WorkerResumeMenuItem});
            this.WorkersListContextMenu.Name = "WorkersListContextMenu";
            this.WorkersListContextMenu.RenderMode = System.Windows.Forms.ToolStripRenderMode.Professional;
            this.WorkersListContextMenu.Size = new System.Drawing.Size(117, 48);
            // 
            // WorkerPauseMenuItem
            // 
            this.WorkerPauseMenuItem.Image = global::RalvoZo.Service.Properties.Resources.control_pause;
            this.WorkerPauseMenuItem.Name = "WorkerPauseMenuItem";
            this.WorkerPauseMenuItem.Size = new System.Drawing.Size(116, 22);
            this.WorkerPauseMenuItem.Text = "Pause";
            this.WorkerPauseMenuItem.ToolTipText = "Stop reading/writing data from the communication port.";
            this.WorkerPauseMenuItem.Click += new System.EventHandler(this.WorkerPauseMenuItem_Click);
            // 
            // WorkerResumeMenuItem
            // 
            this.WorkerResumeMenuItem.Enabled = false;
            this.WorkerResumeMenuItem.Image = global::RalvoZo.Service.Properties.Resources.control_play;
            this.WorkerResumeMenuItem.Name = "WorkerResumeMenuItem";
            this.WorkerResumeMenuItem.Size = new System.Drawing.Size(116, 22);
            this.WorkerResumeMenuItem.Text = "Resume";
            this.WorkerResumeMenuItem.ToolTipText = "Resume reading/writing data from the communication port.";
            this.WorkerResumeMenuItem.Click += new System.EventHandler(this.WorkerResumeMenuItem_Click);
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(634, 392);
            this.Controls.Add(this.MainContainer);
            this.Font = new System.Drawing.Font("Segoe UI", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "MainForm";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            this.Text = "RALVOZO :: Service Status";
            this.WindowState = System.Windows.Forms.FormWindowState.Minimized;
            this.Deactivate += new System.EventHandler(this.MainForm_Deactivate);
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.MainForm_FormClosing);
            this.Load += new System.EventHandler(this.MainForm_Load);
            this.MainContainer.Panel1.ResumeLayout(false);
            this.MainContainer.Panel2.ResumeLayout(false);
            this.MainContainer.Panel2.PerformLayout();
            this.MainContainer.ResumeLayout(false);
            this.WorkersListContextMenu.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.NotifyIcon trayIcon;
        private System.Windows.Forms.ContextMenu trayMenu;
        private System.Windows.Forms.ListView WorkersList;
        private System.Windows.Forms.ColumnHeader wkDescription;
        private System.Windows.Forms.ColumnHeader wkSuccessCount;
        private System.Windows.Forms.ImageList ActivityIcons;
        private System.Windows.Forms.SplitContainer MainContainer;
        private System.Windows.Forms.TextBox LoggerBox;
        private System.Windows.Forms.ColumnHeader wkErrorCount;
        private System.Windows.Forms.ColumnHeader wkState;
        private System.Windows.Forms.ContextMenuStrip WorkersListContextMenu;
        private System.Windows.Forms.ToolStripMenuItem WorkerPauseMenuItem;
        private System.Windows.Forms.ToolStripMenuItem WorkerResumeMenuItem;
    }
}
