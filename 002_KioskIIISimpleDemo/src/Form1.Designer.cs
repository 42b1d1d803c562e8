namespace KioskIII_Simple_Demo
{
    partial class Form1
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
            this.logOutput = new System.Windows.Forms.TextBox();
            this.btnCancelEMVTransaction = new System.Windows.Forms.Button();
            this.btnStartEMVTransaction = new System.Windows.Forms.Button();
            this.btnFirmwareVersion = new System.Windows.Forms.Button();
            this.tbOutput = new System.Windows.Forms.TextBox();
            this.rbCOMM = new System.Windows.Forms.RadioButton();
            this.rbUSB = new System.Windows.Forms.RadioButton();
            this.tbCOMPort = new System.Windows.Forms.TextBox();
            this.SuspendLayout();
            // 
            // logOutput
            // 
            this.logOutput.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.logOutput.BackColor = System.Drawing.SystemColors.HighlightText;
            this.logOutput.Location = new System.Drawing.Point(12, 311);
            this.logOutput.Multiline = true;
            this.logOutput.Name = "logOutput";
            this.logOutput.ReadOnly = true;
            this.logOutput.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.logOutput.Size = new System.Drawing.Size(343, 188);
            this.logOutput.TabIndex = 98;
            // 
            // btnCancelEMVTransaction
            // 
            this.btnCancelEMVTransaction.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.btnCancelEMVTransaction.Location = new System.Drawing.Point(12, 115);
            this.btnCancelEMVTransaction.Name = "btnCancelEMVTransaction";
            this.btnCancelEMVTransaction.Size = new System.Drawing.Size(348, 23);
            this.btnCancelEMVTransaction.TabIndex = 97;
            this.btnCancelEMVTransaction.Text = "Cancel CTLS Transction";
            this.btnCancelEMVTransaction.UseVisualStyleBackColor = true;
            this.btnCancelEMVTransaction.Click += new System.EventHandler(this.btnCancelEMVTransaction_Click);
            // 
            // btnStartEMVTransaction
            // 
            this.btnStartEMVTransaction.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.btnStartEMVTransaction.Location = new System.Drawing.Point(12, 86);
            this.btnStartEMVTransaction.Name = "btnStartEMVTransaction";
            this.btnStartEMVTransaction.Size = new System.Drawing.Size(348, 23);
            this.btnStartEMVTransaction.TabIndex = 96;
            this.btnStartEMVTransaction.Text = "Start CTLS Transaction";
            this.btnStartEMVTransaction.UseVisualStyleBackColor = true;
            this.btnStartEMVTransaction.Click += new System.EventHandler(this.btnStartEMVTransaction_Click);
            // 
            // btnFirmwareVersion
            // 
            this.btnFirmwareVersion.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.btnFirmwareVersion.Location = new System.Drawing.Point(12, 57);
            this.btnFirmwareVersion.Name = "btnFirmwareVersion";
            this.btnFirmwareVersion.Size = new System.Drawing.Size(348, 23);
            this.btnFirmwareVersion.TabIndex = 95;
            this.btnFirmwareVersion.Text = "Firmware Version";
            this.btnFirmwareVersion.UseVisualStyleBackColor = true;
            this.btnFirmwareVersion.Click += new System.EventHandler(this.btnFirmwareVersion_Click);
            // 
            // tbOutput
            // 
            this.tbOutput.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.tbOutput.BackColor = System.Drawing.SystemColors.HighlightText;
            this.tbOutput.Location = new System.Drawing.Point(12, 144);
            this.tbOutput.Multiline = true;
            this.tbOutput.Name = "tbOutput";
            this.tbOutput.ReadOnly = true;
            this.tbOutput.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.tbOutput.Size = new System.Drawing.Size(343, 161);
            this.tbOutput.TabIndex = 94;
            // 
            // rbCOMM
            // 
            this.rbCOMM.AutoSize = true;
            this.rbCOMM.Location = new System.Drawing.Point(77, 9);
            this.rbCOMM.Name = "rbCOMM";
            this.rbCOMM.Size = new System.Drawing.Size(52, 17);
            this.rbCOMM.TabIndex = 93;
            this.rbCOMM.Text = "COM:";
            this.rbCOMM.UseVisualStyleBackColor = true;
            // 
            // rbUSB
            // 
            this.rbUSB.AutoSize = true;
            this.rbUSB.Checked = true;
            this.rbUSB.Location = new System.Drawing.Point(12, 9);
            this.rbUSB.Name = "rbUSB";
            this.rbUSB.Size = new System.Drawing.Size(47, 17);
            this.rbUSB.TabIndex = 91;
            this.rbUSB.TabStop = true;
            this.rbUSB.Text = "USB";
            this.rbUSB.UseVisualStyleBackColor = true;
            this.rbUSB.CheckedChanged += new System.EventHandler(this.rbUSB_CheckedChanged);
            // 
            // tbCOMPort
            // 
            this.tbCOMPort.Location = new System.Drawing.Point(130, 8);
            this.tbCOMPort.Name = "tbCOMPort";
            this.tbCOMPort.Size = new System.Drawing.Size(45, 20);
            this.tbCOMPort.TabIndex = 92;
            this.tbCOMPort.Text = "1";
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(367, 511);
            this.Controls.Add(this.logOutput);
            this.Controls.Add(this.btnCancelEMVTransaction);
            this.Controls.Add(this.btnStartEMVTransaction);
            this.Controls.Add(this.btnFirmwareVersion);
            this.Controls.Add(this.tbOutput);
            this.Controls.Add(this.rbCOMM);
            this.Controls.Add(this.rbUSB);
            this.Controls.Add(this.tbCOMPort);
            this.Name = "Form1";
            this.Text = "Kiosk III";
            this.Shown += new System.EventHandler(this.Form1_Shown);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion
        private System.Windows.Forms.TextBox logOutput;
        private System.Windows.Forms.Button btnCancelEMVTransaction;
        private System.Windows.Forms.Button btnStartEMVTransaction;
        private System.Windows.Forms.Button btnFirmwareVersion;
        private System.Windows.Forms.TextBox tbOutput;
        private System.Windows.Forms.RadioButton rbCOMM;
        private System.Windows.Forms.RadioButton rbUSB;
        private System.Windows.Forms.TextBox tbCOMPort;
    }
}
