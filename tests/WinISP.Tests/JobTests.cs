/*
 * Each test opens its own main window through Board and runs jobs by clicking buttons, then reads
 * the status line that ISPCtrl's progress messages leave behind. ISPCtrl and VelteroDebugCmd keep
 * static state, and flash contents carry over from test to test. So tests run one at a time, and
 * each one uses its own seed, and where needed its own start address. StartTests runs the
 * program's entry point and closes its window from the first Application.Idle event.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using VELTERO;
using Xunit;

namespace WinISP.Tests
{
    /// <summary>
    /// One test a job (J2–J11), through the main window where it has the job's button
    /// </summary>
    public class JobTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets a new window, and Dispose
        /// closes it afterwards.
        /// </summary>
        private readonly frmISP _form = Board.Open();

        public void Dispose()
        {
            _form.Dispose();
        }

        [Fact]
        public void J2_Connect_enters_ISP_mode_and_names_the_flash_and_the_flash_jobs_wait_for_it()
        {
            Board.Get<TextBox>(_form, "txtFile").Text = Board.FirmwareFile(10000, 2);
            // Before Connect these buttons are disabled, so PerformClick does nothing and the
            // status keeps its initial "Ready.".
            foreach (string button in new[] { "btnErase", "btnBlank", "btnProgram", "btnVerify" })
                Assert.Equal("Ready.", Board.Click(_form, button));
            // Read is checked through Enabled because it has no status line to compare.
            Assert.False(Board.Get<Button>(_form, "btnRead").Enabled);

            Board.Click(_form, "btnConnect");
            // MX25L1606E is 2097152 bytes: 2097152 / 1024 = 2048.
            Assert.Equal("Flash: MX25L1606E, 2048 KB", Board.Get<Label>(_form, "lblFlash").Text);
        }

        [Fact]
        public void J3_Erase_leaves_the_files_range_blank_also_from_a_start_inside_a_64_KiB_block()
        {
            // Programs the range first, so Erase has data to clear.
            Board.Prepare(_form, Board.FirmwareFile(10000, 3), true);
            Assert.Equal("Erase flash procedure is Done.", Board.Click(_form, "btnErase"));
            Assert.True(ISPCtrl.ISP_Verify(null));

            // 181000-192FFF holds the stand-in's power-up zeros
            Board.Get<TextBox>(_form, "txtStartAddr").Text = "181000";
            // 70000 bytes round up to 73728 = 0x12000, so the range is 0x181000–0x192FFF. It
            // starts 0x1000 into the 64 KiB block at 0x180000 and runs into the next block.
            Board.Get<TextBox>(_form, "txtFile").Text = Board.FirmwareFile(70000, 9);
            Assert.Equal("Erase flash procedure is Done.", Board.Click(_form, "btnErase"));
            Assert.True(ISPCtrl.ISP_Verify(null));
        }

        [Fact]
        public void J4_Blank_check_fails_before_Erase_passes_after_it_and_fails_on_a_programmed_range()
        {
            // 100000 is written by no other test: it holds the stand-in's power-up zeros
            Board.Get<TextBox>(_form, "txtStartAddr").Text = "100000";
            Board.Get<TextBox>(_form, "txtFile").Text = Board.FirmwareFile(10000, 4);
            Board.Click(_form, "btnConnect");
            ISPCtrl.ISP_WriteStatus(0x3C);      // block-protected, as the flash powers up
            // This first blank check runs before any erase of the range, so it must fail.
            Assert.Equal("Blank check procedure is fail.", Board.Click(_form, "btnBlank"));
            Assert.Equal("Erase flash procedure is Done.", Board.Click(_form, "btnErase"));
            Assert.Equal("Blank check procedure is done.", Board.Click(_form, "btnBlank"));
            // Program's status is not checked here; the Blank failure that follows shows the range
            // was written.
            Board.Click(_form, "btnProgram");
            Assert.Equal("Blank check procedure is fail.", Board.Click(_form, "btnBlank"));
        }

        [Fact]
        public void J5_Program_writes_the_file_also_while_another_program_has_it_open()
        {
            string file = Board.FirmwareFile(10000, 5);
            // This handle has write access, so InitBinaryFile can open the file only with a share
            // mode that allows another writer.
            using (File.Open(file, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite))
            {
                Board.Prepare(_form, file, false);
                Assert.Equal("Update firmware procedure is done.", Board.Click(_form, "btnProgram"));
                // Reloads the file and compares the flash against it directly.
                Assert.True(ISPCtrl.ISP_Verify(ISPCtrl.InitBinaryFile(file)));
            }
        }

        [Fact]
        public void J6_Verify_passes_on_the_programmed_file_and_fails_on_another()
        {
            string file = Board.FirmwareFile(10000, 6);
            Board.Prepare(_form, file, true);
            Assert.Equal("Verification procedure is done.", Board.Click(_form, "btnVerify"));

            // A different seed gives different bytes of the same size, checked over the same
            // range.
            Board.Get<TextBox>(_form, "txtFile").Text = Board.FirmwareFile(10000, 7);
            Assert.Equal("Verification procedure is fail.", Board.Click(_form, "btnVerify"));
        }

        [Fact]
        public void J7_Read_saves_the_whole_flash_from_address_0()
        {
            // a 4 MiB flash, the file programmed at its end
            Environment.SetEnvironmentVariable("WINISP_FLASH_ID", "C84016");
            try
            {
                Board.CallProgram("InitWinIO");
                string file = Board.FirmwareFile(10000, 8);
                // 10000 bytes round up to 12288 = 0x3000, so the range 0x3FC000–0x3FEFFF lies
                // inside the 4 MiB (0x400000) flash.
                Board.Get<TextBox>(_form, "txtStartAddr").Text = "3FC000";
                Board.Prepare(_form, file, true);

                // a folder of its own, which the dialog opens next time: Mono's dialog can hang closing over images
                string dump = Path.Combine(Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "winisp-read")).FullName, "flash.bin");
                File.Delete(dump);      // or the dialog asks before overwriting it
                // The timer is started before the click, because Read waits in ShowDialog until
                // the timer fills in the path and presses Save.
                Board.SaveAs(dump);
                Assert.Equal("Saved to " + dump, Board.Click(_form, "btnRead"));
                byte[] flash = File.ReadAllBytes(dump);
                // The dump holds the whole device, not just the programmed range.
                Assert.Equal(4 * 1024 * 1024, flash.Length);
                // The file's bytes must appear in the dump at the offset they were programmed to.
                Assert.Equal(File.ReadAllBytes(file).Take(10000), flash.Skip(0x3FC000).Take(10000));
            }
            finally
            {
                Environment.SetEnvironmentVariable("WINISP_FLASH_ID", null);
                Board.CallProgram("InitWinIO");
            }
        }

        [Fact]
        public void J8_Exit_ISP_leaves_ISP_and_debug_mode()
        {
            Board.Get<CheckBox>(_form, "chkDisableWP").Checked = true;
            Board.Click(_form, "btnConnect");
            // Bank 0xC0, register 0xC1 reads 0x53 while debug mode is on, and 0xFF after Exit ISP.
            Assert.Equal(0x53, VelteroDebugCmd.ReadReg(0xC0, 0xC1));

            Assert.Equal("ISP mode left.", Board.Click(_form, "btnExitISP"));
            // Exit ISP disabled Erase, so this click changes nothing and the status stays "ISP
            // mode left.".
            Assert.Equal("ISP mode left.", Board.Click(_form, "btnErase"));
            // 0xff is the same no-flash answer that Connect checks for.
            Assert.Equal(0xff, ISPCtrl.SPI_Read_ID());
            Assert.Equal(0xFF, VelteroDebugCmd.ReadReg(0xC0, 0xC1));
        }

        [Fact]
        public void J9_FW_Version_is_read_over_DDC_CI_and_empty_while_the_firmware_is_halted()
        {
            // Leaves ISP mode first, so the firmware runs and can answer over DDC/CI.
            Board.Click(_form, "btnExitISP");
            Assert.Equal("FW version: 1.05", Board.Click(_form, "btnFWVersion"));

            Board.Click(_form, "btnConnect");
            // Connect halts the firmware, so both the button and the direct call get an empty
            // answer.
            Assert.Equal("FW version: no answer", Board.Click(_form, "btnFWVersion"));
            Assert.Equal("", VelteroDebugCmd.DDC_FWVersion());
        }

        [Fact]
        public void J10_Write_EDID_succeeds_when_the_firmware_answers()
        {
            byte[] edid = new byte[128];
            new Random(10).NextBytes(edid);
            // Leaves ISP mode directly through ISPCtrl, without the window.
            ISPCtrl.ISP_Exit();
            Assert.True(VelteroDebugCmd.DDC_WriteEDID(edid));

            Board.Click(_form, "btnConnect");
            Assert.False(VelteroDebugCmd.DDC_WriteEDID(edid));
        }

        [Fact]
        public void J11_SMBus_writes_reach_the_slave_and_fail_where_none_answers()
        {
            SMBUSCtrl.SetBaseAddr = 0xFED80A00;
            // Writes the five letters "SERDB" to the slave at 0xB2. The next write's bytes 0x00,
            // 0x40 and 0x5A then read back through ReadReg as bank 0x00, address 0x40 and its
            // value.
            Assert.True(SMBUSCtrl.WriteData(0xB2, new byte[] { (byte)'S', (byte)'E', (byte)'R', (byte)'D', (byte)'B' }));
            Assert.True(SMBUSCtrl.WriteData(0xB2, new byte[] { 0x10, 0x00, 0x40, 0x5A }));
            Assert.Equal(0x5A, VelteroDebugCmd.ReadReg(0x00, 0x40));
            // Writes of zero to three bytes must succeed as well.
            Assert.True(SMBUSCtrl.WriteData(0xB2));
            Assert.True(SMBUSCtrl.WriteData(0xB2, 0x37));
            Assert.True(SMBUSCtrl.WriteData(0xB2, 0x35, 0x00));
            Assert.True(SMBUSCtrl.WriteData(0xB2, 0x10, 0x00, 0x40));

            // No slave answers at 0x50, so this write returns false.
            Assert.False(SMBUSCtrl.WriteData(0x50, 0x01));
        }
    }

    /// <summary>
    /// J1: the program as started, from Main to exit
    /// </summary>
    public class StartTests
    {
        [Fact]
        public void J1_Start_opens_the_window_with_the_driver_files_and_exit_removes_them()
        {
            string[] files = { "WinIo32.dll", "WinIo32.sys", "WinIo64.dll", "WinIo64.sys" };
            bool isOpenWithFiles = false;
            EventHandler idle = null;
            idle = (sender, e) =>
            {
                // The handler removes itself first, so it runs on the first idle event only.
                Application.Idle -= idle;
                Form form = Application.OpenForms.OfType<frmISP>().Single();
                // Requires the driver files to exist while the window is shown, so Main writes
                // them before the message loop starts.
                isOpenWithFiles = form.Visible && files.All(File.Exists);
                form.Close();
            };
            Application.Idle += idle;

            // Blocks in Main's message loop until the idle handler closes the form.
            typeof(frmISP).Assembly.EntryPoint.Invoke(null, null);

            Assert.True(isOpenWithFiles);
            // After Main returns, none of the four files may remain.
            Assert.DoesNotContain(files, File.Exists);
        }
    }
}
