namespace DevStorageSync
{
	partial class SyncForm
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
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(SyncForm));
			actionsList = new System.Windows.Forms.DataGridView();
			SummaryLabel = new System.Windows.Forms.Label();
			Sync = new System.Windows.Forms.Button();
			Cancel = new System.Windows.Forms.Button();
			Action = new System.Windows.Forms.DataGridViewTextBoxColumn();
			Table = new System.Windows.Forms.DataGridViewTextBoxColumn();
			Detail = new System.Windows.Forms.DataGridViewTextBoxColumn();
			DoNotDrop = new System.Windows.Forms.CheckBox();
			((System.ComponentModel.ISupportInitialize)(this.actionsList)).BeginInit();
			this.SuspendLayout();
			// 
			// actionsList
			// 
			this.actionsList.AllowUserToAddRows = false;
			this.actionsList.AllowUserToDeleteRows = false;
			this.actionsList.AllowUserToResizeRows = false;
			this.actionsList.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
						| System.Windows.Forms.AnchorStyles.Left)
						| System.Windows.Forms.AnchorStyles.Right)));
			this.actionsList.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
			this.actionsList.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.Action,
            this.Table,
            this.Detail});
			this.actionsList.Location = new System.Drawing.Point(15, 33);
			this.actionsList.Name = "actionsList";
			this.actionsList.ReadOnly = true;
			this.actionsList.Size = new System.Drawing.Size(744, 328);
			this.actionsList.TabIndex = 1;
			// 
			// SummaryLabel
			// 
			this.SummaryLabel.AutoSize = true;
			this.SummaryLabel.Location = new System.Drawing.Point(12, 9);
			this.SummaryLabel.Name = "SummaryLabel";
			this.SummaryLabel.Size = new System.Drawing.Size(33, 13);
			this.SummaryLabel.TabIndex = 2;
			this.SummaryLabel.Text = "Label";
			// 
			// Sync
			// 
			this.Sync.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.Sync.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.Sync.Location = new System.Drawing.Point(573, 367);
			this.Sync.Name = "Sync";
			this.Sync.Size = new System.Drawing.Size(105, 23);
			this.Sync.TabIndex = 1;
			this.Sync.Text = "Sync";
			this.Sync.UseVisualStyleBackColor = true;
			this.Sync.Click += new System.EventHandler(this.Sync_Click);
			// 
			// Cancel
			// 
			this.Cancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.Cancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.Cancel.Location = new System.Drawing.Point(684, 367);
			this.Cancel.Name = "Cancel";
			this.Cancel.Size = new System.Drawing.Size(75, 23);
			this.Cancel.TabIndex = 2;
			this.Cancel.Text = "Cancel";
			this.Cancel.UseVisualStyleBackColor = true;
			this.Cancel.Click += new System.EventHandler(this.Cancel_Click);
			// 
			// Action
			// 
			this.Action.HeaderText = "Action";
			this.Action.Name = "Action";
			this.Action.ReadOnly = true;
			// 
			// Table
			// 
			this.Table.HeaderText = "Table";
			this.Table.Name = "Table";
			this.Table.ReadOnly = true;
			this.Table.Width = 200;
			// 
			// Detail
			// 
			this.Detail.HeaderText = "Detail";
			this.Detail.Name = "Detail";
			this.Detail.ReadOnly = true;
			this.Detail.Width = 400;
			// 
			// DoNotDrop
			// 
			this.DoNotDrop.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.DoNotDrop.AutoSize = true;
			this.DoNotDrop.Location = new System.Drawing.Point(15, 367);
			this.DoNotDrop.Name = "DoNotDrop";
			this.DoNotDrop.Size = new System.Drawing.Size(176, 17);
			this.DoNotDrop.TabIndex = 3;
			this.DoNotDrop.Text = "Do not drop tables and columns";
			this.DoNotDrop.UseVisualStyleBackColor = true;
			this.DoNotDrop.CheckedChanged += new System.EventHandler(this.DoNotDrop_CheckedChanged);
			// 
			// SyncForm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(773, 402);
			this.Controls.Add(this.DoNotDrop);
			this.Controls.Add(this.Cancel);
			this.Controls.Add(this.Sync);
			this.Controls.Add(this.SummaryLabel);
			this.Controls.Add(this.actionsList);
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MinimumSize = new System.Drawing.Size(789, 438);
			this.Name = "SyncForm";
			this.Text = "Synchronisation Summary";
			((System.ComponentModel.ISupportInitialize)(this.actionsList)).EndInit();
			this.ResumeLayout(false);
			this.PerformLayout();

		}

		#endregion

		private System.Windows.Forms.DataGridView actionsList;
		private System.Windows.Forms.Label SummaryLabel;
		private System.Windows.Forms.Button Sync;
		private System.Windows.Forms.Button Cancel;
		private System.Windows.Forms.DataGridViewTextBoxColumn Action;
		private System.Windows.Forms.DataGridViewTextBoxColumn Table;
		private System.Windows.Forms.DataGridViewTextBoxColumn Detail;
		private System.Windows.Forms.CheckBox DoNotDrop;

	}
}
