namespace FenreRix.ScriptEditor.Shared
{
	partial class HelpInfo
	{
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(HelpInfo));
			this.webBr = new System.Windows.Forms.WebBrowser();
			this.ts = new System.Windows.Forms.ToolStrip();
			this.tsBtnBack = new System.Windows.Forms.ToolStripButton();
			this.tsBtnNext = new System.Windows.Forms.ToolStripButton();
			this.toolStripContainer1 = new System.Windows.Forms.ToolStripContainer();
			this.toolStripContainer2 = new System.Windows.Forms.ToolStripContainer();
			this.ts.SuspendLayout();
			this.toolStripContainer1.ContentPanel.SuspendLayout();
			this.toolStripContainer1.TopToolStripPanel.SuspendLayout();
			this.toolStripContainer1.SuspendLayout();
			this.toolStripContainer2.ContentPanel.SuspendLayout();
			this.toolStripContainer2.SuspendLayout();
			this.SuspendLayout();
			// 
			// webBr
			// 
			this.webBr.Dock = System.Windows.Forms.DockStyle.Fill;
			this.webBr.Location = new System.Drawing.Point(0, 1);
			this.webBr.MinimumSize = new System.Drawing.Size(20, 20);
			this.webBr.Name = "webBr";
			this.webBr.Size = new System.Drawing.Size(595, 342);
			this.webBr.TabIndex = 0;
			this.webBr.Navigating += new System.Windows.Forms.WebBrowserNavigatingEventHandler(this.webBr_Navigating);
			this.webBr.PreviewKeyDown += new System.Windows.Forms.PreviewKeyDownEventHandler(this.webBr_PreviewKeyDown);
			// 
			// ts
			// 
			this.ts.Dock = System.Windows.Forms.DockStyle.Fill;
			this.ts.GripStyle = System.Windows.Forms.ToolStripGripStyle.Hidden;
			this.ts.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.tsBtnBack,
            this.tsBtnNext});
			this.ts.Location = new System.Drawing.Point(0, 0);
			this.ts.Name = "ts";
			this.ts.RightToLeft = System.Windows.Forms.RightToLeft.No;
			this.ts.Size = new System.Drawing.Size(102, 25);
			this.ts.TabIndex = 1;
			this.ts.Text = "toolStrip1";
			// 
			// tsBtnBack
			// 
			this.tsBtnBack.Image = ((System.Drawing.Image)(resources.GetObject("tsBtnBack.Image")));
			this.tsBtnBack.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.tsBtnBack.Name = "tsBtnBack";
			this.tsBtnBack.RightToLeftAutoMirrorImage = true;
			this.tsBtnBack.Size = new System.Drawing.Size(49, 22);
			this.tsBtnBack.Text = global::FenreRix.ScriptEditor.Shared.Properties.Resources.HELP_MENU_ITEM_BACK;
			this.tsBtnBack.Click += new System.EventHandler(this.tsBtnBack_Click);
			// 
			// tsBtnNext
			// 
			this.tsBtnNext.Image = ((System.Drawing.Image)(resources.GetObject("tsBtnNext.Image")));
			this.tsBtnNext.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.tsBtnNext.Name = "tsBtnNext";
			this.tsBtnNext.RightToLeftAutoMirrorImage = true;
			this.tsBtnNext.Size = new System.Drawing.Size(50, 22);
			this.tsBtnNext.Text = global::FenreRix.ScriptEditor.Shared.Properties.Resources.HELP_MENU_ITEM_NEXT;
			this.tsBtnNext.TextImageRelation = System.Windows.Forms.TextImageRelation.TextBeforeImage;
			this.tsBtnNext.Click += new System.EventHandler(this.tsBtnNext_Click);
			// 
			// toolStripContainer1
			// 
			this.toolStripContainer1.BottomToolStripPanelVisible = false;
			// 
			// toolStripContainer1.ContentPanel
			// 
			this.toolStripContainer1.ContentPanel.Controls.Add(this.toolStripContainer2);
			this.toolStripContainer1.ContentPanel.Size = new System.Drawing.Size(599, 372);
			this.toolStripContainer1.Dock = System.Windows.Forms.DockStyle.Fill;
			this.toolStripContainer1.LeftToolStripPanelVisible = false;
			this.toolStripContainer1.Location = new System.Drawing.Point(0, 0);
			this.toolStripContainer1.Name = "toolStripContainer1";
			this.toolStripContainer1.RightToolStripPanelVisible = false;
			this.toolStripContainer1.Size = new System.Drawing.Size(599, 397);
			this.toolStripContainer1.TabIndex = 2;
			this.toolStripContainer1.Text = "toolStripContainer1";
			// 
			// toolStripContainer1.TopToolStripPanel
			// 
			this.toolStripContainer1.TopToolStripPanel.Controls.Add(this.ts);
			this.toolStripContainer1.TopToolStripPanel.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
			// 
			// toolStripContainer2.ContentPanel
			// 
			this.toolStripContainer2.ContentPanel.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
			this.toolStripContainer2.ContentPanel.Controls.Add(this.webBr);
			this.toolStripContainer2.ContentPanel.Padding = new System.Windows.Forms.Padding(0, 1, 0, 0);
			this.toolStripContainer2.ContentPanel.Size = new System.Drawing.Size(599, 347);
			this.toolStripContainer2.Dock = System.Windows.Forms.DockStyle.Fill;
			this.toolStripContainer2.Location = new System.Drawing.Point(0, 0);
			this.toolStripContainer2.Name = "toolStripContainer2";
			this.toolStripContainer2.Size = new System.Drawing.Size(599, 372);
			this.toolStripContainer2.TabIndex = 3;
			this.toolStripContainer2.Text = "toolStripContainer2";
			// 
			// HelpInfo
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(599, 397);
			this.Controls.Add(this.toolStripContainer1);
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.KeyPreview = true;
			this.Name = "HelpInfo";
			this.Text = global::FenreRix.ScriptEditor.Shared.Properties.Resources.HELP_MENU_ITEM_CAPTION;
			this.Activated += new System.EventHandler(this.HelpInfo_Activated);
			this.ts.ResumeLayout(false);
			this.ts.PerformLayout();
			this.toolStripContainer1.ContentPanel.ResumeLayout(false);
			this.toolStripContainer1.TopToolStripPanel.ResumeLayout(false);
			this.toolStripContainer1.TopToolStripPanel.PerformLayout();
			this.toolStripContainer1.ResumeLayout(false);
			this.toolStripContainer1.PerformLayout();
			this.toolStripContainer2.ContentPanel.ResumeLayout(false);
			this.toolStripContainer2.ResumeLayout(false);
			this.toolStripContainer2.PerformLayout();
			this.ResumeLayout(false);
	    }
		#endregion
		private System.Windows.Forms.WebBrowser webBr;
		private System.Windows.Forms.ToolStrip ts;
		private System.Windows.Forms.ToolStripButton tsBtnBack;
		private System.Windows.Forms.ToolStripButton tsBtnNext;
        private System.Windows.Forms.ToolStripContainer toolStripContainer1;
        private System.Windows.Forms.ToolStripContainer toolStripContainer2;
	}
}
