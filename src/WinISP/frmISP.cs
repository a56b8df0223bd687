/*
 * Wires one software I2C controller, built on two GPIO pin registers, into both ISPCtrl and
 * VelteroDebugCmd, then runs flash jobs from button clicks. Connect enters ISP mode, and debug
 * mode too when the write-protect box is ticked, then reads the flash ID; the flash buttons are
 * enabled only if the ID is not 0xff. Erase, Blank, Program and Verify each call LoadFirmware
 * first, which stores the image and start address in ISPCtrl's static state and checks that the
 * image fits. ISPCtrl reports progress and its final status through ReportProgress. Exit ISP
 * undoes Connect, including debug mode.
 */
using System;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using VELTERO;

namespace WinISP
{
    /// <summary>
    /// 主窗口: connects to the board's ISP port, erases, programs, verifies and reads its flash,
    /// and talks DDC/CI to its running firmware
    /// </summary>
    public partial class frmISP : Form
    {
        /// <summary>
        /// Physical addresses of the two pin registers that GPIOCtrl reads and writes: the first is
        /// passed as SDA, the second as SCL.
        /// </summary>
        private const uint _sdaRegAddr = 0xFED81550;
        private const uint _sclRegAddr = 0xFED8154C;

        /// <summary>
        /// 连接时是否进入了Debug模式
        /// </summary>
        private bool _isDebugMode = false;

        public frmISP()
        {
            InitializeComponent();
            // Read stays disabled as well, since it sizes its buffer from ISPCtrl.Flash, which
            // Connect fills in.
            EnableFlashJobs(false);

            // ISPCtrl and VelteroDebugCmd share this one controller instance, so both use the same
            // two pins.
            SimI2CCtrl i2cCtrl = new SimI2CCtrl(new GPIOCtrl(_sdaRegAddr), new GPIOCtrl(_sclRegAddr));
            ISPCtrl.InitI2CCtrl(i2cCtrl);
            VelteroDebugCmd.InitI2CCtrl(i2cCtrl);
            ISPCtrl.Install(ReportProgress);
        }

        /// <summary>
        /// 操作Flash的按钮只在Connect找到Flash后可用
        /// </summary>
        private void EnableFlashJobs(bool isEnabled)
        {
            btnErase.Enabled = btnBlank.Enabled = btnProgram.Enabled = btnVerify.Enabled = btnRead.Enabled = isEnabled;
        }

        /// <summary>
        /// 显示进度
        /// </summary>
        private void ReportProgress(int total, int done, string msg)
        {
            // Maximum is set before Value because a ProgressBar throws when Value is outside
            // Minimum..Maximum: with an old maximum of 100, setting Value to 2000 before raising
            // Maximum to 4096 would throw.
            progressBar.Maximum = total;
            progressBar.Value = done;
            // An empty message keeps the previous status text, so a count-only update does not
            // blank it.
            if (!string.IsNullOrEmpty(msg))
                lblStatus.Text = msg;
            // The jobs run inside click handlers on the UI thread, so the window is repainted here
            // rather than only after the job returns.
            Update();
        }

        /// <summary>
        /// 载入固件文件, 设置起始地址并检查容量
        /// </summary>
        /// <returns>the file's bytes, or null when the job must stop</returns>
        private byte[] LoadFirmware()
        {
            // Returns null for a missing file. ISPCtrl keeps the loaded image, and the fit check
            // below reads it, so the file must be loaded before the start address is set and the
            // check runs.
            byte[] buf = ISPCtrl.InitBinaryFile(txtFile.Text);
            if (buf == null)
            {
                lblStatus.Text = "Firmware file not found.";
                return null;
            }

            uint startAddr;
            // HexNumber accepts digits without a 0x prefix: "181000" parses to 0x181000, but
            // "0x181000" fails and stops the job.
            if (!uint.TryParse(txtStartAddr.Text, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out startAddr))
            {
                lblStatus.Text = "The start address is not a hex number.";
                return null;
            }
            ISPCtrl.SetStartAddress(startAddr);

            // With a 2 MiB flash and an 8192-byte image, start 0x1FE000 fits and 0x1FF000 does
            // not.
            if (!ISPCtrl.ISP_CheckAvaliableSize())
            {
                lblStatus.Text = "The firmware does not fit in the flash.";
                return null;
            }
            return buf;
        }

        private void btnBrowse_Click(object sender, EventArgs e)
        {
            using (OpenFileDialog dlg = new OpenFileDialog())
            {
                if (dlg.ShowDialog(this) == DialogResult.OK)
                    txtFile.Text = dlg.FileName;
            }
        }

        private void btnConnect_Click(object sender, EventArgs e)
        {
            // The flag is stored so that Exit ISP later knows whether to leave debug mode as well.
            _isDebugMode = chkDisableWP.Checked;
            VelteroDebugCmd.EnterISPMode(_isDebugMode);

            // An ID of 0xff means no flash answered. Otherwise ISPCtrl.Flash holds the device's
            // name and size, for example 2097152 bytes, shown as 2048 KB.
            if (ISPCtrl.SPI_Read_ID() == 0xff)
            {
                EnableFlashJobs(false);
                lblFlash.Text = "Flash: not found";
                return;
            }
            EnableFlashJobs(true);
            lblFlash.Text = string.Format("Flash: {0}, {1} KB", ISPCtrl.Flash.Name, ISPCtrl.Flash.DeviceSize / 1024);
        }

        private void btnErase_Click(object sender, EventArgs e)
        {
            if (LoadFirmware() == null)
                return;

            // J4 sets the status register to 0x3C before clicking Erase, and still expects Erase
            // to finish and the range to read blank.
            ISPCtrl.ISP_WriteStatus(0x00);
            ISPCtrl.ISP_Erase();
        }

        private void btnBlank_Click(object sender, EventArgs e)
        {
            // Passing null to ISP_Verify makes it a blank check over the loaded image's range, not
            // a comparison with the file.
            if (LoadFirmware() != null)
                ISPCtrl.ISP_Verify(null);
        }

        private void btnProgram_Click(object sender, EventArgs e)
        {
            byte[] buf = LoadFirmware();
            if (buf != null)
                ISPCtrl.ISP_Program(buf);
        }

        private void btnVerify_Click(object sender, EventArgs e)
        {
            byte[] buf = LoadFirmware();
            if (buf != null)
                ISPCtrl.ISP_Verify(buf);
        }

        private void btnRead_Click(object sender, EventArgs e)
        {
            // Reads the whole device from address 0, whatever the start-address box says. Every
            // later job calls LoadFirmware, which sets the start address again.
            byte[] buf = new byte[ISPCtrl.Flash.DeviceSize];
            ISPCtrl.SetStartAddress(0);
            ISPCtrl.ISP_Uplad(buf);

            // The read finishes before the dialog opens, so cancelling the dialog discards a
            // complete dump.
            using (SaveFileDialog dlg = new SaveFileDialog())
            {
                if (dlg.ShowDialog(this) == DialogResult.OK)
                {
                    File.WriteAllBytes(dlg.FileName, buf);
                    lblStatus.Text = "Saved to " + dlg.FileName;
                }
            }
        }

        private void btnExitISP_Click(object sender, EventArgs e)
        {
            ISPCtrl.ISP_Exit();
            // Debug mode is left only when Connect entered it. Single-step mode is exited first,
            // then debug mode.
            if (_isDebugMode)
            {
                VelteroDebugCmd.ExitSingleStepMode();
                VelteroDebugCmd.ExitDebugMode();
                _isDebugMode = false;
            }
            EnableFlashJobs(false);
            lblFlash.Text = "Flash: -";
            lblStatus.Text = "ISP mode left.";
        }

        private void btnFWVersion_Click(object sender, EventArgs e)
        {
            string version = VelteroDebugCmd.DDC_FWVersion();
            // An empty string means the firmware gave no answer. J9 gets one while ISP mode holds
            // the firmware halted.
            lblStatus.Text = version == "" ? "FW version: no answer" : "FW version: " + version;
        }

        private void btnWriteEDID_Click(object sender, EventArgs e)
        {
            using (OpenFileDialog dlg = new OpenFileDialog())
            {
                if (dlg.ShowDialog(this) != DialogResult.OK)
                    return;

                // The whole chosen file is sent as-is; J10 expects false while Connect has the
                // firmware halted.
                bool isDone = VelteroDebugCmd.DDC_WriteEDID(File.ReadAllBytes(dlg.FileName));
                lblStatus.Text = isDone ? "EDID written." : "EDID write failed.";
            }
        }
    }
}
