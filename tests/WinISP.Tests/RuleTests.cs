/*
 * Tests ISPCtrl's static rules by calling it directly, and opens a window only for the GD flash ID
 * and the debug-register check. The brand code that ISPCtrl keeps after a device-ID miss is
 * reached by reflection into a private field. Tests that set WINISP_FLASH_ID clear it in finally
 * and run InitWinIO again.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using VELTERO;
using Xunit;

namespace WinISP.Tests
{
    /// <summary>
    /// The rules the jobs rest on: flash identification, the firmware file, the flash's size,
    /// and the write-protection registers
    /// </summary>
    public class RuleTests
    {
        private static byte BrandName()
        {
            // _currentDetect is private and static, and BrandName is a field of its value, so this
            // lookup depends on both names exactly.
            object detect = typeof(ISPCtrl).GetField("_currentDetect", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            return (byte)detect.GetType().GetField("BrandName").GetValue(detect);
        }

        [Fact]
        public void Flash_identification_matches_the_table_and_keeps_the_brand_on_a_device_miss()
        {
            ISPCtrl.JEDEC_FindFlashType(0xC2, 0x20, 0x15);
            Assert.Equal("MX25L1606E", ISPCtrl.Flash.Name);
            Assert.Equal(2u * 1024 * 1024, ISPCtrl.Flash.DeviceSize);

            // A known maker with an unknown device gives an empty name.
            ISPCtrl.JEDEC_FindFlashType(0xC2, 0x20, 0x99);
            Assert.Equal("", ISPCtrl.Flash.Name);

            ISPCtrl.FindFlashType(0x90, 0xEF, 0x12);
            Assert.Equal("W25P40", ISPCtrl.Flash.Name);

            ISPCtrl.FindFlashType(0x90, 0xEF, 0x77);
            Assert.Equal("", ISPCtrl.Flash.Name);
            // The brand code is kept even though the device missed: maker 0xEF gives 3 here, and
            // maker 0x55 gives 5 below.
            Assert.Equal(3, BrandName());

            ISPCtrl.FindFlashType(0x90, 0x55, 0x12);
            Assert.Equal(5, BrandName());
        }

        [Fact]
        public void Firmware_file_drops_trailing_FF_rounds_up_to_4_KiB_and_is_null_when_missing()
        {
            string file = Board.FirmwareFile(5000, 20);
            byte[] buf = ISPCtrl.InitBinaryFile(file);
            // 5000 data bytes round up to 8192.
            Assert.Equal(8192, buf.Length);
            Assert.Equal(File.ReadAllBytes(file).Take(5000), buf.Take(5000));
            Assert.All(buf.Skip(5000), b => Assert.Equal(0xFF, b));

            // 4096 data bytes plus 1000 bytes of 0xFF would round up to 8192 if kept; because the
            // trailing 0xFF bytes are dropped, the result is exactly 4096.
            Assert.Equal(4096, ISPCtrl.InitBinaryFile(Board.FirmwareFile(4096, 21)).Length);
            Assert.Null(ISPCtrl.InitBinaryFile(file + ".missing"));
        }

        [Fact]
        public void Firmware_must_fit_in_the_flash_from_the_start_address()
        {
            ISPCtrl.JEDEC_FindFlashType(0xC2, 0x20, 0x15);
            ISPCtrl.InitBinaryFile(Board.FirmwareFile(8192, 22));
            // An 8192-byte image at 2 MiB − 8192 ends exactly at the end of the flash; starting
            // 4096 later overruns it by 4096.
            ISPCtrl.SetStartAddress(2 * 1024 * 1024 - 8192);
            Assert.True(ISPCtrl.ISP_CheckAvaliableSize());
            ISPCtrl.SetStartAddress(2 * 1024 * 1024 - 4096);
            Assert.False(ISPCtrl.ISP_CheckAvaliableSize());
        }

        [Fact]
        public void GD_flash_is_found_through_its_special_case()
        {
            Environment.SetEnvironmentVariable("WINISP_FLASH_ID", "C84016");
            try
            {
                using (frmISP form = Board.Open())
                {
                    Board.Click(form, "btnConnect");
                    // 4194304 bytes / 1024 = 4096 KB.
                    Assert.Equal("Flash: GD25Q32, 4096 KB", Board.Get<Label>(form, "lblFlash").Text);
                }
            }
            finally
            {
                Environment.SetEnvironmentVariable("WINISP_FLASH_ID", null);
                Board.CallProgram("InitWinIO");
            }
        }

        [Fact]
        public void Disable_write_protect_leaves_the_debug_registers_as_computed()
        {
            // bank, address, value before, value after
            byte[][] regs =
            {
                new byte[] { 0x00, 0x63, 0x21, 0x31 },
                new byte[] { 0x1B, 0x3C, 0xC3, 0x83 },
                new byte[] { 0x1B, 0x3A, 0x11, 0x51 },
                new byte[] { 0x1B, 0x28, 0xFF, 0xD0 },
                new byte[] { 0x1B, 0x26, 0x40, 0x6F },
                new byte[] { 0x02, 0x01, 0x81, 0x01 },
                new byte[] { 0x02, 0x00, 0x12, 0x92 },
                new byte[] { 0x02, 0x02, 0x64, 0x65 },
                new byte[] { 0x02, 0x03, 0x0F, 0x0E },
                new byte[] { 0x02, 0x26, 0x30, 0x31 },
                new byte[] { 0x02, 0x28, 0x77, 0x76 },
            };
            using (frmISP form = Board.Open())
            {
                // Seeds the registers in debug mode before Connect, so the comparison below shows
                // only what Connect's write-protect path changes.
                VelteroDebugCmd.EnterDebugMode();
                foreach (byte[] reg in regs)
                    VelteroDebugCmd.WriteReg(reg[0], reg[1], reg[2]);

                Board.Get<CheckBox>(form, "chkDisableWP").Checked = true;
                Board.Click(form, "btnConnect");

                foreach (byte[] reg in regs)
                    Assert.Equal(reg[3], VelteroDebugCmd.ReadReg(reg[0], reg[1]));
                // With the box ticked, Exit ISP also leaves debug mode, so later tests do not
                // start in it.
                Board.Click(form, "btnExitISP");
            }
        }
    }
}
