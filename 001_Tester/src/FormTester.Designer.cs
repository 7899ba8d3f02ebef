namespace Tester
{
    partial class FormTester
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
            this.btnVerifyExport = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // btnVerifyExport
            // 
            this.btnVerifyExport.Location = new System.Drawing.Point(12, 12);
            this.btnVerifyExport.Name = "btnVerifyExport";
            this.btnVerifyExport.Size = new System.Drawing.Size(127, 27);
            this.btnVerifyExport.TabIndex = 0;
            this.btnVerifyExport.Text = "Verify Export";
            this.btnVerifyExport.UseVisualStyleBackColor = true;
            this.btnVerifyExport.Click += new System.EventHandler(this.btnVerifyExport_Click);
            // 
            // FormTester
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(284, 51);
            this.Controls.Add(this.btnVerifyExport);
            this.Name = "FormTester";
            this.Text = "Tester";
            this.ResumeLayout(false);

        }

        private System.Windows.Forms.Button btnVerifyExport;
    }
}
