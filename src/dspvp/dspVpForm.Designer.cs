namespace dspvp
{
    partial class dspVpForm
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

        private void InitializeComponent()
        {
            this.gridPrms = new System.Windows.Forms.DataGridView();
            this.colName = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.colProfileA = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.colProfileB = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.labelLink = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(this.gridPrms)).BeginInit();
            this.SuspendLayout();
            // 
            // gridPrms
            // 
            this.gridPrms.AllowUserToAddRows = false;
            this.gridPrms.AllowUserToDeleteRows = false;
            this.gridPrms.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.colName,
            this.colProfileA,
            this.colProfileB});
            this.gridPrms.Dock = System.Windows.Forms.DockStyle.Fill;
            this.gridPrms.Name = "gridPrms";
            this.gridPrms.ReadOnly = true;
            this.gridPrms.RowHeadersVisible = false;
            // 
            // colName
            // 
            this.colName.HeaderText = "Parameter";
            this.colName.Name = "colName";
            // 
            // colProfileA
            // 
            this.colProfileA.HeaderText = "Profile A";
            this.colProfileA.Name = "colProfileA";
            // 
            // colProfileB
            // 
            this.colProfileB.HeaderText = "Profile B";
            this.colProfileB.Name = "colProfileB";
            // 
            // labelLink
            // 
            this.labelLink.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.labelLink.Name = "labelLink";
            // 
            // dspVpForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(320, 380);
            this.Controls.Add(this.gridPrms);
            this.Controls.Add(this.labelLink);
            this.Name = "dspVpForm";
            this.Text = "dspvp";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.dspVpForm_FormClosing);
            ((System.ComponentModel.ISupportInitialize)(this.gridPrms)).EndInit();
            this.ResumeLayout(false);
        }

        private System.Windows.Forms.DataGridView gridPrms;
        private System.Windows.Forms.DataGridViewTextBoxColumn colName;
        private System.Windows.Forms.DataGridViewTextBoxColumn colProfileA;
        private System.Windows.Forms.DataGridViewTextBoxColumn colProfileB;
        private System.Windows.Forms.Label labelLink;
    }
}
