namespace Tester
{
    partial class FormVerifyExport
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FormVerifyExport));
            this.tbInput = new System.Windows.Forms.TextBox();
            this.label1 = new System.Windows.Forms.Label();
            this.btnPaste = new System.Windows.Forms.Button();
            this.btnImportReceipts = new System.Windows.Forms.Button();
            this.tbOutput = new System.Windows.Forms.TextBox();
            this.label2 = new System.Windows.Forms.Label();
            this.btnVerifyChain = new System.Windows.Forms.Button();
            this.tbCert = new System.Windows.Forms.TextBox();
            this.tbAes = new System.Windows.Forms.TextBox();
            this.SuspendLayout();
            // 
            // tbInput
            // 
            this.tbInput.Location = new System.Drawing.Point(15, 40);
            this.tbInput.Multiline = true;
            this.tbInput.Name = "tbInput";
            this.tbInput.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.tbInput.Size = new System.Drawing.Size(774, 210);
            this.tbInput.TabIndex = 0;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(12, 14);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(71, 13);
            this.label1.TabIndex = 1;
            this.label1.Text = "JSON-Export:";
            // 
            // btnPaste
            // 
            this.btnPaste.Location = new System.Drawing.Point(89, 7);
            this.btnPaste.Name = "btnPaste";
            this.btnPaste.Size = new System.Drawing.Size(54, 27);
            this.btnPaste.TabIndex = 2;
            this.btnPaste.Text = "Paste";
            this.btnPaste.UseVisualStyleBackColor = true;
            this.btnPaste.Click += new System.EventHandler(this.btnPaste_Click);
            // 
            // btnImportReceipts
            // 
            this.btnImportReceipts.Location = new System.Drawing.Point(149, 7);
            this.btnImportReceipts.Name = "btnImportReceipts";
            this.btnImportReceipts.Size = new System.Drawing.Size(102, 27);
            this.btnImportReceipts.TabIndex = 3;
            this.btnImportReceipts.Text = "Import Receipts";
            this.btnImportReceipts.UseVisualStyleBackColor = true;
            // 
            // tbOutput
            // 
            this.tbOutput.Location = new System.Drawing.Point(15, 308);
            this.tbOutput.Multiline = true;
            this.tbOutput.Name = "tbOutput";
            this.tbOutput.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.tbOutput.Size = new System.Drawing.Size(1109, 210);
            this.tbOutput.TabIndex = 4;
            this.tbOutput.TextChanged += new System.EventHandler(this.tbOutput_TextChanged);
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(12, 283);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(58, 13);
            this.label2.TabIndex = 5;
            this.label2.Text = "Messages:";
            // 
            // btnVerifyChain
            // 
            this.btnVerifyChain.Location = new System.Drawing.Point(15, 256);
            this.btnVerifyChain.Name = "btnVerifyChain";
            this.btnVerifyChain.Size = new System.Drawing.Size(127, 27);
            this.btnVerifyChain.TabIndex = 6;
            this.btnVerifyChain.Text = "Verify All Receipts";
            this.btnVerifyChain.UseVisualStyleBackColor = true;
            this.btnVerifyChain.Click += new System.EventHandler(this.btnVerifyChain_Click);
            // 
            // tbCert
            // 
            this.tbCert.Location = new System.Drawing.Point(795, 40);
            this.tbCert.Multiline = true;
            this.tbCert.Name = "tbCert";
            this.tbCert.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.tbCert.Size = new System.Drawing.Size(329, 184);
            this.tbCert.TabIndex = 7;
            this.tbCert.Text = resources.GetString("tbCert.Text");
            // 
            // tbAes
            // 
            this.tbAes.Location = new System.Drawing.Point(795, 230);
            this.tbAes.Name = "tbAes";
            this.tbAes.Size = new System.Drawing.Size(328, 20);
            this.tbAes.TabIndex = 8;
            this.tbAes.Text = "AES_KEY_BASE64_PLACEHOLDER";
            // 
            // FormVerifyExport
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(1136, 550);
            this.Controls.Add(this.tbAes);
            this.Controls.Add(this.tbCert);
            this.Controls.Add(this.btnVerifyChain);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.tbOutput);
            this.Controls.Add(this.btnImportReceipts);
            this.Controls.Add(this.btnPaste);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.tbInput);
            this.Name = "FormVerifyExport";
            this.Text = "FormVerifyExport";
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        private System.Windows.Forms.TextBox tbInput;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Button btnPaste;
        private System.Windows.Forms.Button btnImportReceipts;
        private System.Windows.Forms.TextBox tbOutput;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Button btnVerifyChain;
        private System.Windows.Forms.TextBox tbCert;
        private System.Windows.Forms.TextBox tbAes;
    }
}
