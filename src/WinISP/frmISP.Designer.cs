namespace WinISP
{
    partial class frmISP
    {
        /// <summary>
        /// 必需的设计器变量。
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// 清理所有正在使用的资源。
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// 设计器支持所需的方法
        /// </summary>
        private void InitializeComponent()
        {
            this.lblFile = new System.Windows.Forms.Label();
            this.txtFile = new System.Windows.Forms.TextBox();
            this.btnBrowse = new System.Windows.Forms.Button();
            this.lblStartAddr = new System.Windows.Forms.Label();
            this.txtStartAddr = new System.Windows.Forms.TextBox();
            this.chkDisableWP = new System.Windows.Forms.CheckBox();
            this.lblFlash = new System.Windows.Forms.Label();
            this.btnConnect = new System.Windows.Forms.Button();
            this.btnErase = new System.Windows.Forms.Button();
            this.btnBlank = new System.Windows.Forms.Button();
            this.btnProgram = new System.Windows.Forms.Button();
            this.btnVerify = new System.Windows.Forms.Button();
            this.btnRead = new System.Windows.Forms.Button();
            this.btnExitISP = new System.Windows.Forms.Button();
            this.btnFWVersion = new System.Windows.Forms.Button();
            this.btnWriteEDID = new System.Windows.Forms.Button();
            this.progressBar = new System.Windows.Forms.ProgressBar();
            this.lblStatus = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // lblFile
            // 
            this.lblFile.Location = new System.Drawing.Point(12, 15);
            this.lblFile.Name = "lblFile";
            this.lblFile.Size = new System.Drawing.Size(70, 20);
            this.lblFile.Text = "Firmware:";
            // 
            // txtFile
            // 
            this.txtFile.Location = new System.Drawing.Point(85, 12);
            this.txtFile.Name = "txtFile";
            this.txtFile.Size = new System.Drawing.Size(340, 23);
            this.txtFile.Text = "";
            // 
            // btnBrowse
            // 
            this.btnBrowse.Location = new System.Drawing.Point(431, 11);
            this.btnBrowse.Name = "btnBrowse";
            this.btnBrowse.Size = new System.Drawing.Size(40, 25);
            this.btnBrowse.Text = "...";
            this.btnBrowse.Click += new System.EventHandler(this.btnBrowse_Click);
            // 
            // lblStartAddr
            // 
            this.lblStartAddr.Location = new System.Drawing.Point(12, 45);
            this.lblStartAddr.Name = "lblStartAddr";
            this.lblStartAddr.Size = new System.Drawing.Size(70, 20);
            this.lblStartAddr.Text = "Start (hex):";
            // 
            // txtStartAddr
            // 
            this.txtStartAddr.Location = new System.Drawing.Point(85, 42);
            this.txtStartAddr.Name = "txtStartAddr";
            this.txtStartAddr.Size = new System.Drawing.Size(90, 23);
            this.txtStartAddr.Text = "0";
            // 
            // chkDisableWP
            // 
            this.chkDisableWP.Location = new System.Drawing.Point(190, 43);
            this.chkDisableWP.Name = "chkDisableWP";
            this.chkDisableWP.Size = new System.Drawing.Size(180, 22);
            this.chkDisableWP.Text = "Disable write protect";
            // 
            // lblFlash
            // 
            this.lblFlash.Location = new System.Drawing.Point(12, 75);
            this.lblFlash.Name = "lblFlash";
            this.lblFlash.Size = new System.Drawing.Size(459, 20);
            this.lblFlash.Text = "Flash: -";
            // 
            // btnConnect
            // 
            this.btnConnect.Location = new System.Drawing.Point(12, 102);
            this.btnConnect.Name = "btnConnect";
            this.btnConnect.Size = new System.Drawing.Size(85, 28);
            this.btnConnect.Text = "Connect";
            this.btnConnect.Click += new System.EventHandler(this.btnConnect_Click);
            // 
            // btnErase
            // 
            this.btnErase.Location = new System.Drawing.Point(105, 102);
            this.btnErase.Name = "btnErase";
            this.btnErase.Size = new System.Drawing.Size(85, 28);
            this.btnErase.Text = "Erase";
            this.btnErase.Click += new System.EventHandler(this.btnErase_Click);
            // 
            // btnBlank
            // 
            this.btnBlank.Location = new System.Drawing.Point(198, 102);
            this.btnBlank.Name = "btnBlank";
            this.btnBlank.Size = new System.Drawing.Size(85, 28);
            this.btnBlank.Text = "Blank";
            this.btnBlank.Click += new System.EventHandler(this.btnBlank_Click);
            // 
            // btnProgram
            // 
            this.btnProgram.Location = new System.Drawing.Point(291, 102);
            this.btnProgram.Name = "btnProgram";
            this.btnProgram.Size = new System.Drawing.Size(85, 28);
            this.btnProgram.Text = "Program";
            this.btnProgram.Click += new System.EventHandler(this.btnProgram_Click);
            // 
            // btnVerify
            // 
            this.btnVerify.Location = new System.Drawing.Point(384, 102);
            this.btnVerify.Name = "btnVerify";
            this.btnVerify.Size = new System.Drawing.Size(87, 28);
            this.btnVerify.Text = "Verify";
            this.btnVerify.Click += new System.EventHandler(this.btnVerify_Click);
            // 
            // btnRead
            // 
            this.btnRead.Location = new System.Drawing.Point(12, 136);
            this.btnRead.Name = "btnRead";
            this.btnRead.Size = new System.Drawing.Size(85, 28);
            this.btnRead.Text = "Read";
            this.btnRead.Click += new System.EventHandler(this.btnRead_Click);
            // 
            // btnExitISP
            // 
            this.btnExitISP.Location = new System.Drawing.Point(105, 136);
            this.btnExitISP.Name = "btnExitISP";
            this.btnExitISP.Size = new System.Drawing.Size(85, 28);
            this.btnExitISP.Text = "Exit ISP";
            this.btnExitISP.Click += new System.EventHandler(this.btnExitISP_Click);
            // 
            // btnFWVersion
            // 
            this.btnFWVersion.Location = new System.Drawing.Point(198, 136);
            this.btnFWVersion.Name = "btnFWVersion";
            this.btnFWVersion.Size = new System.Drawing.Size(85, 28);
            this.btnFWVersion.Text = "FW Version";
            this.btnFWVersion.Click += new System.EventHandler(this.btnFWVersion_Click);
            // 
            // btnWriteEDID
            // 
            this.btnWriteEDID.Location = new System.Drawing.Point(291, 136);
            this.btnWriteEDID.Name = "btnWriteEDID";
            this.btnWriteEDID.Size = new System.Drawing.Size(85, 28);
            this.btnWriteEDID.Text = "Write EDID";
            this.btnWriteEDID.Click += new System.EventHandler(this.btnWriteEDID_Click);
            // 
            // progressBar
            // 
            this.progressBar.Location = new System.Drawing.Point(12, 172);
            this.progressBar.Name = "progressBar";
            this.progressBar.Size = new System.Drawing.Size(459, 20);
            // 
            // lblStatus
            // 
            this.lblStatus.Location = new System.Drawing.Point(12, 198);
            this.lblStatus.Name = "lblStatus";
            this.lblStatus.Size = new System.Drawing.Size(459, 20);
            this.lblStatus.Text = "Ready.";
            // 
            // frmISP
            // 
            this.ClientSize = new System.Drawing.Size(483, 228);
            this.Controls.Add(this.lblFile);
            this.Controls.Add(this.txtFile);
            this.Controls.Add(this.btnBrowse);
            this.Controls.Add(this.lblStartAddr);
            this.Controls.Add(this.txtStartAddr);
            this.Controls.Add(this.chkDisableWP);
            this.Controls.Add(this.lblFlash);
            this.Controls.Add(this.btnConnect);
            this.Controls.Add(this.btnErase);
            this.Controls.Add(this.btnBlank);
            this.Controls.Add(this.btnProgram);
            this.Controls.Add(this.btnVerify);
            this.Controls.Add(this.btnRead);
            this.Controls.Add(this.btnExitISP);
            this.Controls.Add(this.btnFWVersion);
            this.Controls.Add(this.btnWriteEDID);
            this.Controls.Add(this.progressBar);
            this.Controls.Add(this.lblStatus);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.Name = "frmISP";
            this.Text = "WinISP";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.Label lblFile;
        private System.Windows.Forms.TextBox txtFile;
        private System.Windows.Forms.Button btnBrowse;
        private System.Windows.Forms.Label lblStartAddr;
        private System.Windows.Forms.TextBox txtStartAddr;
        private System.Windows.Forms.CheckBox chkDisableWP;
        private System.Windows.Forms.Label lblFlash;
        private System.Windows.Forms.Button btnConnect;
        private System.Windows.Forms.Button btnErase;
        private System.Windows.Forms.Button btnBlank;
        private System.Windows.Forms.Button btnProgram;
        private System.Windows.Forms.Button btnVerify;
        private System.Windows.Forms.Button btnRead;
        private System.Windows.Forms.Button btnExitISP;
        private System.Windows.Forms.Button btnFWVersion;
        private System.Windows.Forms.Button btnWriteEDID;
        private System.Windows.Forms.ProgressBar progressBar;
        private System.Windows.Forms.Label lblStatus;
    }
}
