/*
 * Drives a serial flash chip through a programming bridge that is reached over I2C. Each flash
 * opcode goes to the write address _ispWrAddr behind a _wrCmd byte, replies are read back from the
 * read address _ispRdAddr, and a separate _endCmd write follows each exchange. Detection tries
 * several ID-read sequences in turn and matches the returned bytes against a table of known parts.
 * The match is kept in shared static state, which the Flash property exposes for timings, brand
 * and size. InitBinaryFile sets the byte count and SetStartAddress sets the flash offset; erase,
 * blank check, program, verify and read-back all work over that range.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace VELTERO
{
    public static class ISPCtrl
    {
        /// <summary>
        /// Public callback set by Install. UpdateProgress calls it with a total, a done count and a
        /// message, and reports nothing while it is null.
        /// </summary>
        public static VELTERO.delReportProgress _rptProgHandler = null;
        /// <summary>
        /// Table of known parts, cleared and refilled by InitFlashType. Every lookup stops at the
        /// first matching entry, so entry order decides ties, and FindGDFlashType relies on fixed
        /// positions within it.
        /// </summary>
        private static List<FLASHTYPE> _lstFlashType = new List<FLASHTYPE>();
        /// <summary>
        /// Part-ID constants. The ID readers compare against some of them, while the table in
        /// InitFlashType repeats the values as literals.
        /// </summary>
        private const byte _PMC_ManufactureID_0 = 0x7f;
        private const byte _PMC_ManufactureID_1 = 0x9d;
        private const byte _PM25LD020 = 0x22;

        private const byte cEON_ManufactureID = 0x1C;
        private const byte cEON_READ_ID = 0x90;
        private const byte cEON_EN25B05 = 0x05;
        private const byte cEON_EN25B10T = 0x40;
        private const byte cEON_EN25B10B = 0x30;
        private const byte cEON_EN25B20B = 0x31;
        private const byte cEON_EN25F20 = 0x11;
        private const byte cEON_EN25B20T = 0x41;
        private const byte cEON_EN25B40B = 0x32;
        private const byte cEON_EN25B40T = 0x42;
        private const byte cEON_EN25P40 = 0x12;
        private const byte cEON_MemTypeQ = 0x30;
        private const byte cEON_MemTypeF = 0x31;
        private const byte cEON_MemTypeS = 0x38;
        private const byte cEON_MemCap05 = 0x10;
        private const byte cEON_MemCap10 = 0x11;
        private const byte cEON_MemCap20 = 0x12;
        private const byte cEON_MemCap40 = 0x13;
        private const byte cEON_MemCap80 = 0x14;
        private const byte cEON_MemCap16 = 0x15;
        private const byte cEON_MemCap32 = 0x16;
        private const byte cEON_MemCap64 = 0x17;
        private const byte cEON_MemCap128 = 0x18;
        //Winbond
        private const byte cWinboard_ManufactureID = 0xef;
        private const byte cWinboard_W25P10 = 0x10;
        private const byte cWinboard_W25P20 = 0x11;
        private const byte cWinboard_W25P40 = 0x12;
        private const byte cWinbMemoryXType = 0x30;
        private const byte cWinbMemoryQType = 0x40;
        private const byte cWinb25X10 = 0x11;
        private const byte cWinb25X20 = 0x12;
        private const byte cWinb25X40 = 0x13;
        private const byte cWinb25X80 = 0x14;
        private const byte cWinb25X16 = 0x15;
        private const byte cWinb25X32 = 0x16;
        private const byte cWinb25X64 = 0x17;
        private const byte cWinb25Q80 = 0x14;
        private const byte cWinb25Q16 = 0x15;
        private const byte cWinb25Q32 = 0x16;
        private const byte cWinb25Q64 = 0x17;
        private const byte cWinb25Q128 = 0x18;
        //Giga Data
        private const byte cGD_ManufactureID = 0xc8;
        private const byte cGD_DeviceTypeQ = 0x40;
        private const byte cGD_DeviceTypeM = 0x41;
        private const byte cGD_GD25M32 = 0x16;
        private const byte cGD_GD25M16 = 0x15;
        private const byte cGD_GD25M80 = 0x14;
        private const byte cGD_GD25M41 = 0x13;
        private const byte cGD_GD25M21 = 0x12;
        private const byte cGD_GD25Q32 = 0x16;
        private const byte cGD_GD25Q16 = 0x15;
        private const byte cGD_GD25Q80 = 0x14;
        private const byte cGD_GD25Q40 = 0x13;
        private const byte cGD_GD25Q20 = 0x12;
        private const byte cGD_GD25Q10 = 0x11;

        private const byte SCLASS_LAST = 0xff;
        //isp register
        private const byte _ispWrAddr = 0x92;
        private const byte _ispRdAddr = 0x93;
        //define for flash protocol
        private const byte _ispExitCmd = 0x24;
        private const byte _wrCmd = 0x10;
        private const byte _rdCmd = 0x11;
        private const byte _endCmd = 0x12;
        private const byte _wrEnCmd = 0x06;
        private const byte _wrDsCmd = 0x04;

        private const byte cReadStatus = 0x05;
        private const byte cWriteStatus = 0x01;

        private const byte _verfiyCmd = 0x03;
        private const byte cFastRead = 0x0B;

        private const byte _pageWrCmd = 0x02;
        private const byte _pmcSectorEraseCmd = 0xD7;
        private const byte _sectorEraseCmd = 0x20;
        private const byte _blockEraseCmd = 0xD8;
        private const byte cChipErase_P = 0xc7;

        private const byte cDummyData = 0xFF;

        private const byte _wrStatusCmd = 0x01;
        
        /// <summary>
        /// These sizes are powers of two, so ISP_Erase and InitBinaryFile can test and round
        /// alignment with a mask of size minus one. _verifySize is the burst length used by verify
        /// and read-back.
        /// </summary>
        private const int _sectorSize = 4096;
        private const int _blockSize = 65536;
        private const int _verifySize = 1024;
        /// <summary>
        /// Set by FindGDFlashType for two M-type parts only.
        /// </summary>
        private static bool _IsGDShieldMode = false;
        private static byte _GDFlashStatusLen = 0x08;
        private static byte[] _GDFlashStatus = new byte[16];

        /// <summary>
        /// Result of the latest lookup. BrandName stays SFB_Max when no entry's manufacturer
        /// matched. DeviceClass stays 0xff, with DeviceIndex equal to the table count, when no
        /// device matched. The Flash property and SPI_Read_ID read it.
        /// </summary>
        private static MhwISPConfig _currentDetect;
        /// <summary>
        /// Offset added to every erase, program, verify and read-back address.
        /// </summary>
        private static uint _progStartAddr = 0;
        /// <summary>
        /// Byte count that erase, program and verify cover. Only InitBinaryFile sets it, so those
        /// operations do nothing until a file has been loaded.
        /// </summary>
        private static uint _progSize = 0;
        private static ISimI2CCtrl _i2cCtrl;
        //public
        public static void InitI2CCtrl(ISimI2CCtrl i2cCtrl)
        {
            // Every bus helper below dereferences this controller, so it must be set before
            // detection or any transfer.
            _i2cCtrl = i2cCtrl;
        }

        public static void Install(VELTERO.delReportProgress handler)
        {
            _rptProgHandler = handler;
        }

        private static void UpdateProgress(int total, int done, string msg)
        {
            if (_rptProgHandler == null) return;
            _rptProgHandler(total, done, msg);
        }

        /// <summary>
        /// Integer division by four with the remainder dropped, so 0x100 gives 64 and 0x41 gives
        /// 16.
        /// </summary>
        private static UInt16 GetNumOfSector(int sizeK)
        {
            return (UInt16)(sizeK / 4);
        }

        /// <summary>
        /// Refills the table from scratch on each call, so repeated detection never doubles
        /// entries. Each lookup path calls it first, except FindGDFlashType, which uses the list as
        /// the preceding calls left it.
        /// </summary>
        public static void InitFlashType()
        {
            _lstFlashType.Clear();

            //'PMC Flash
            _lstFlashType.Add(new FLASHTYPE(0xAB, 0x9D, 0x7B, 0, GetNumOfSector(64), "PM25LV512"));
            _lstFlashType.Add(new FLASHTYPE(0xAB, 0x9D, 0x7C, 0, GetNumOfSector(0x80), "PM25LV010"));
            _lstFlashType.Add(new FLASHTYPE(0xAB, 0x9D, 0x7D, 0, GetNumOfSector(0x100), "PM25LV020"));
            _lstFlashType.Add(new FLASHTYPE(0xAB, 0x9D, 0x7E, 0, GetNumOfSector(0x200), "PM25LV040"));
            _lstFlashType.Add(new FLASHTYPE(0xAB, 0x9D, 0x7F, 0, GetNumOfSector(0x100), "PM25LD020"));
            // A second entry with this name. Whichever entry matches first in table order is the
            // one returned.
            _lstFlashType.Add(new FLASHTYPE(0xAB, 0x9D, 0x7F, 0x22, 0, GetNumOfSector(0x100), "PM25LD020"));
            //'Macronix ISP Flash
            _lstFlashType.Add(new FLASHTYPE(0x9F, 0xC2, 0x10, 1, GetNumOfSector(0x40), "MX25L512"));
            _lstFlashType.Add(new FLASHTYPE(0x9F, 0xC2, 0x11, 1, GetNumOfSector(0x80), "MX25L1005"));
            _lstFlashType.Add(new FLASHTYPE(0x9F, 0xC2, 0x12, 1, GetNumOfSector(0x100), "MX25L2026", new FLASH_CmdTakeTime(10, 2000, 40)));
            _lstFlashType.Add(new FLASHTYPE(0x9F, 0xC2, 0x13, 1, GetNumOfSector(0x200), "MX25L4026"));
            _lstFlashType.Add(new FLASHTYPE(0x9F, 0xC2, 0x20, 0x15, 1, GetNumOfSector(0x800), "MX25L1606E", new FLASH_CmdTakeTime(10, 2000, 40)));
            //'EON flash
            _lstFlashType.Add(new FLASHTYPE(0x90, 0x1C, 0x05, 2, GetNumOfSector(0x40), "EN25B05"));
            _lstFlashType.Add(new FLASHTYPE(0x90, 0x1C, 0x40, 2, GetNumOfSector(0x80), "EN25B10T"));
            _lstFlashType.Add(new FLASHTYPE(0x90, 0x1C, 0x30, 2, GetNumOfSector(0x80), "EN25B10B"));
            _lstFlashType.Add(new FLASHTYPE(0x90, 0x1C, 0x41, 2, GetNumOfSector(0x100), "EN25B20T"));
            _lstFlashType.Add(new FLASHTYPE(0x90, 0x1C, 0x31, 2, GetNumOfSector(0x100), "EN25B20B"));
            _lstFlashType.Add(new FLASHTYPE(0x90, 0x1C, 0x11, 2, GetNumOfSector(0x100), "EN25F20"));
            _lstFlashType.Add(new FLASHTYPE(0x90, 0x1C, 0x42, 2, GetNumOfSector(0x200), "EN25B40T"));
            _lstFlashType.Add(new FLASHTYPE(0x90, 0x1C, 0x32, 2, GetNumOfSector(0x200), "EN25B40B"));
            _lstFlashType.Add(new FLASHTYPE(0x90, 0x1C, 0x12, 2, GetNumOfSector(0x200), "EN25P40"));
            //'EON flash F speries        
            _lstFlashType.Add(new FLASHTYPE(0x90, 0x1C, 0x31, 0x10, 2, GetNumOfSector(0x40), "EN25F05"));
            _lstFlashType.Add(new FLASHTYPE(0x90, 0x1C, 0x31, 0x11, 2, GetNumOfSector(0x80), "EN25F10"));
            _lstFlashType.Add(new FLASHTYPE(0x90, 0x1C, 0x31, 0x12, 2, GetNumOfSector(0x100), "EN25F20"));
            _lstFlashType.Add(new FLASHTYPE(0x90, 0x1C, 0x31, 0x13, 2, GetNumOfSector(0x200), "EN25F40"));
            _lstFlashType.Add(new FLASHTYPE(0x90, 0x1C, 0x31, 0x14, 2, GetNumOfSector(0x400), "EN25F80"));
            _lstFlashType.Add(new FLASHTYPE(0x90, 0x1C, 0x31, 0x15, 2, GetNumOfSector(0x800), "EN25F16"));
            _lstFlashType.Add(new FLASHTYPE(0x90, 0x1C, 0x31, 0x16, 2, GetNumOfSector(0x1000), "EN25F32"));
            _lstFlashType.Add(new FLASHTYPE(0x90, 0x1C, 0x31, 0x17, 2, GetNumOfSector(0x2000), "EN25F64"));
            //'EON flash Q speries        
            _lstFlashType.Add(new FLASHTYPE(0x90, 0x1C, 0x30, 0x11, 2, GetNumOfSector(0x80), "EN25Q10"));
            _lstFlashType.Add(new FLASHTYPE(0x90, 0x1C, 0x30, 0x12, 2, GetNumOfSector(0x100), "EN25Q20"));
            _lstFlashType.Add(new FLASHTYPE(0x90, 0x1C, 0x30, 0x14, 2, GetNumOfSector(0x400), "EN25Q80"));
            _lstFlashType.Add(new FLASHTYPE(0x90, 0x1C, 0x30, 0x15, 2, GetNumOfSector(0x800), "EN25Q16"));
            _lstFlashType.Add(new FLASHTYPE(0x90, 0x1C, 0x30, 0x16, 2, GetNumOfSector(0x1000), "EN25Q32"));
            _lstFlashType.Add(new FLASHTYPE(0x90, 0x1C, 0x30, 0x17, 2, GetNumOfSector(0x2000), "EN25Q64"));
            _lstFlashType.Add(new FLASHTYPE(0x90, 0x1C, 0x30, 0x18, 2, GetNumOfSector(0x4000), "EN25Q128"));
            //'winbond flash
            _lstFlashType.Add(new FLASHTYPE(0x90, 0xEF, 0x10, 3, GetNumOfSector(0x80), "W25P10"));
            _lstFlashType.Add(new FLASHTYPE(0x90, 0xEF, 0x11, 3, GetNumOfSector(0x100), "W25P20"));
            _lstFlashType.Add(new FLASHTYPE(0x90, 0xEF, 0x12, 3, GetNumOfSector(0x200), "W25P40"));
            //        'winbond flash 25Q speries
            _lstFlashType.Add(new FLASHTYPE(0x90, 0xEF, 0x40, 0x14, 3, GetNumOfSector(0x400), "Winbond 25Q80"));
            _lstFlashType.Add(new FLASHTYPE(0x90, 0xEF, 0x40, 0x15, 3, GetNumOfSector(0x800), "Winbond 25Q16"));
            _lstFlashType.Add(new FLASHTYPE(0x90, 0xEF, 0x40, 0x16, 3, GetNumOfSector(0x1000), "Winbond 25Q32"));
            _lstFlashType.Add(new FLASHTYPE(0x90, 0xEF, 0x40, 0x17, 3, GetNumOfSector(0x2000), "Winbond 25Q64"));
            _lstFlashType.Add(new FLASHTYPE(0x90, 0xEF, 0x40, 0x18, 3, GetNumOfSector(0x4000), "Winbond 25Q128"));
            //'winbond flash 25X speries        
            _lstFlashType.Add(new FLASHTYPE(0x90, 0xEF, 0x30, 0x11, 3, GetNumOfSector(0x80), "Winbond 25X10"));
            _lstFlashType.Add(new FLASHTYPE(0x90, 0xEF, 0x30, 0x12, 3, GetNumOfSector(0x100), "Winbond 25X20"));
            _lstFlashType.Add(new FLASHTYPE(0x90, 0xEF, 0x30, 0x13, 3, GetNumOfSector(0x200), "Winbond 25X40"));
            _lstFlashType.Add(new FLASHTYPE(0x90, 0xEF, 0x30, 0x14, 3, GetNumOfSector(0x400), "Winbond 25X80"));
            _lstFlashType.Add(new FLASHTYPE(0x90, 0xEF, 0x30, 0x15, 3, GetNumOfSector(0x800), "Winbond 25X16"));
            _lstFlashType.Add(new FLASHTYPE(0x90, 0xEF, 0x30, 0x16, 3, GetNumOfSector(0x1000), "Winbond 25X32"));
            _lstFlashType.Add(new FLASHTYPE(0x90, 0xEF, 0x30, 0x17, 3, GetNumOfSector(0x2000), "Winbond 25X64"));
            //'GD Flash

            _lstFlashType.Add(new FLASHTYPE(0x9F, 0xC8, 0x16, 4, GetNumOfSector(0x1000), "GD25M32"));       //M
            _lstFlashType.Add(new FLASHTYPE(0x9F, 0xC8, 0x15, 4, GetNumOfSector(0x800), "GD25M16"));
            _lstFlashType.Add(new FLASHTYPE(0x9F, 0xC8, 0x14, 4, GetNumOfSector(0x400), "GD25M80"));
            _lstFlashType.Add(new FLASHTYPE(0x9F, 0xC8, 0x13, 4, GetNumOfSector(0x200), "GD25M41"));
            _lstFlashType.Add(new FLASHTYPE(0x9F, 0xC8, 0x12, 4, GetNumOfSector(0x100), "GD25M21"));
            _lstFlashType.Add(new FLASHTYPE(0x9F, 0xC8, 0x16, 4, GetNumOfSector(0x1000), "GD25Q32"));       //Q
            _lstFlashType.Add(new FLASHTYPE(0x9F, 0xC8, 0x15, 4, GetNumOfSector(0x800), "GD25Q16"));
            _lstFlashType.Add(new FLASHTYPE(0x9F, 0xC8, 0x14, 4, GetNumOfSector(0x400), "GD25Q80"));
            _lstFlashType.Add(new FLASHTYPE(0x9F, 0xC8, 0x13, 4, GetNumOfSector(0x200), "GD25Q40"));
            _lstFlashType.Add(new FLASHTYPE(0x9F, 0xC8, 0x12, 4, GetNumOfSector(0x100), "GD25Q20"));
            _lstFlashType.Add(new FLASHTYPE(0x9F, 0xC8, 0x11, 4, GetNumOfSector(0x80), "GD25Q10"));
        }

        /// <summary>
        /// Written as its own bus write to finish an exchange. ISP_WriteData and every raw read
        /// sequence below end with it.
        /// </summary>
        public static void ISP_EndCmd()
        {
            _i2cCtrl.WriteData(_ispWrAddr, new byte[] { _endCmd });
        }

        public static void ISP_Exit()
        {
            _i2cCtrl.WriteData(_ispWrAddr, new byte[] { _ispExitCmd });
            ISP_EndCmd();
        }

        /// <summary>
        /// Sends a single _wrCmd header followed by the data as one write, then sends _endCmd. For
        /// example, ISP_WriteEnable produces the writes {0x10, 0x06} and {0x12}.
        /// </summary>
        public static void ISP_WriteData(byte[] data) 
        {
            byte[] header = new byte[] { _wrCmd };
            byte[] packet = new byte[header.Length + data.Length];

            for (int i = 0; i < header.Length; i++) packet[i] = header[i];
            for (int i = 0; i < data.Length; i++) packet[i + header.Length] = data[i];
            _i2cCtrl.WriteData(_ispWrAddr, packet);

            ISP_EndCmd();
        }

        public static void ISP_WriteEnable()
        {
            ISP_WriteData(new byte[] { _wrEnCmd });
        }

        public static void ISP_WriteDisable()
        {
            ISP_WriteData(new byte[] { _wrDsCmd });
        }

        /// <summary>
        /// Sends the cWriteStatus opcode with one status byte. The callers send ISP_WriteEnable
        /// before it.
        /// </summary>
        public static void ISP_WriteStatus1(byte status)
        {
            ISP_WriteData(new byte[] { cWriteStatus, status });
        }

        /// <summary>
        /// Sends the four fixed bytes as four separate one-byte commands, each with its own header
        /// and end command.
        /// </summary>
        public static void ISP_MXIC_WriteStatus()
        {
            byte[] MXIC_LockCmd = new byte[] { 0xc3, 0xa5, 0xc3, 0xa5 };
            for (int i = 0; i < MXIC_LockCmd.Length; i++)
            {
                ISP_WriteData(new byte[] { MXIC_LockCmd[i] });
            }
        }

        /// <summary>
        /// Writes zero to the status register twice, each time after a write enable. It leaves a
        /// final write enable in place and does not poll busy.
        /// </summary>
        public static void ISP_ClearStatus()
        {
            ISP_WriteEnable();
            ISP_WriteStatus1(0x00);
            ISP_WriteEnable();
            ISP_WriteStatus1(0x0);
            ISP_WriteEnable();
        }

        /// <summary>
        /// Wraps a status write in write enable and write disable, then polls busy for up to
        /// Flash.TakeTime.WriteStatusRegiser attempts. Brand and timing come from Flash, so a
        /// detection must have run first. For SFB_MXIC parts the status is written, the fixed
        /// four-byte sequence follows, and the status is written again after a fresh write enable.
        /// </summary>
        public static void ISP_WriteStatus(byte status)
        {
            ISP_WriteEnable();
            if (Flash.BrandIndex == (byte)MBrandNameType.SFB_MXIC)
            {
                ISP_WriteStatus1(status);
                ISP_MXIC_WriteStatus();
                ISP_WriteEnable();
                ISP_WriteStatus1(status);
            }
            else
            {
                ISP_WriteStatus1(status);
            }
            ISP_WriteDisable();
            ISP_IsBusy(Flash.TakeTime.WriteStatusRegiser);
        }

        /// <summary>
        /// Matches all three ID bytes against ManufatureID, DeviceType and DeviceID and does not
        /// compare Command. _currentDetect is reset first, so a miss leaves DeviceClass at 0xff and
        /// returns an index equal to the table count.
        /// </summary>
        public static byte JEDEC_FindFlashType(byte manufacture_id, byte type_id, byte dev_id)
        {
            InitFlashType();
            byte index = 0;
            _currentDetect.BrandName = (byte)MBrandNameType.SFB_Max;
            _currentDetect.DeviceIndex = (byte)_lstFlashType.Count;
            _currentDetect.DeviceClass = 0xff;

            for (index = 0; index < _lstFlashType.Count; index++)
            {
                if ((_lstFlashType[index].ManufatureID == manufacture_id) && (_lstFlashType[index].DeviceType == type_id) && (_lstFlashType[index].DeviceID == dev_id))
                {
                    _currentDetect.BrandName = _lstFlashType[index].BrandIndex;
                    _currentDetect.DeviceIndex = index;
                    _currentDetect.DeviceClass = dev_id;
                    break;
                }
            }
            return index;
        }

        /// <summary>
        /// Filters on Command and ManufatureID, then on DeviceID. BrandName is set as soon as any
        /// entry with that command and manufacturer is seen. After a miss, BrandName therefore
        /// still shows whether the manufacturer was known, while DeviceClass stays 0xff.
        /// </summary>
        public static byte FindFlashType(byte Command, byte brand_id, byte dev_id)
        {
            InitFlashType();
            byte index = 0;
            _currentDetect.BrandName = (byte)MBrandNameType.SFB_Max;
            _currentDetect.DeviceIndex = (byte)_lstFlashType.Count;
            _currentDetect.DeviceClass = 0xff;
            for (index = 0; index < _lstFlashType.Count; index++)
            {
                if ((_lstFlashType[index].Command == Command) && (_lstFlashType[index].ManufatureID == brand_id))
                {
                    _currentDetect.BrandName = _lstFlashType[index].BrandIndex;
                    if (_lstFlashType[index].DeviceID == dev_id)
                    {
                        _currentDetect.DeviceIndex = index;
                        _currentDetect.DeviceClass = dev_id;
                        break;
                    }
                }
            }
            return index;
        }

        /// <summary>
        /// Same search as FindFlashType, but without refilling the table. The extra model byte
        /// chooses between M and Q entries that share a device byte.
        /// </summary>
        private static byte FindGDFlashType(byte Command, byte brand_id, byte model_id, byte dev_id)
        {
            _currentDetect.BrandName = (byte)MBrandNameType.SFB_Max;
            _currentDetect.DeviceIndex = (byte)_lstFlashType.Count;
            _currentDetect.DeviceClass = 0xff;
            byte index = 0;
            for (index = 0; index < _lstFlashType.Count; index++)
            {
                if ((_lstFlashType[index].Command == Command) && (_lstFlashType[index].ManufatureID == brand_id))
                {
                    _currentDetect.BrandName = _lstFlashType[index].BrandIndex;
                    if (_lstFlashType[index].DeviceID == dev_id)
                    {
                        _currentDetect.DeviceIndex = index;
                        _currentDetect.DeviceClass = dev_id;
                        //special case
                        if ((model_id == cGD_DeviceTypeQ) && (dev_id != cGD_GD25Q10))
                        {
                            _currentDetect.DeviceIndex = (byte)(index + 5);
                            _currentDetect.DeviceClass = dev_id;
                        }
                        //MAX8G
                        if ((model_id == cGD_DeviceTypeM) && (dev_id == cGD_GD25M41))
                        {
                            _IsGDShieldMode = true;
                            _GDFlashStatusLen = 16;
                        }
                        if ((model_id == cGD_DeviceTypeM) && (dev_id == cGD_GD25M21))//MAX4G
                        {
                            _IsGDShieldMode = true;
                            _GDFlashStatusLen = 8;
                        }
                        break;
                    }
                }
            }
            return index;
        }

        /// <summary>
        /// Thin wrappers over the I2C controller, so the raw sequences below read as bus steps.
        /// </summary>
        private static void i2c_Start()
        {
            _i2cCtrl.I2C_Start();
        }
        private static void i2c_SendByte(byte data)
        {
            _i2cCtrl.I2C_SendByte(data);
        }

        private static void i2c_Stop()
        {
            _i2cCtrl.I2C_Stop();
        }

        /// <summary>
        /// The default of -1 is passed unchanged to WinIOLib.DelayUs.
        /// </summary>
        private static void i2c_Delay(int us = -1)
        {
            WinIOLib.DelayUs(us);
        }

        /// <summary>
        /// Passing true acknowledges the byte so the bridge sends another. The final byte of each
        /// read is taken with false.
        /// </summary>
        private static byte i2c_ReceiveByte(bool IsAck)
        {
            return _i2cCtrl.I2C_RecvByte(IsAck);
        }

        /// <summary>
        /// Three transactions: forward opcode 0x9F, request the reply, then read three bytes from
        /// the read address with the last one not acknowledged. The bytes fill ids[0], ids[1] and
        /// ids[2] in order, so the array needs at least three slots.
        /// </summary>
        private static void JEDEC_Standard_ReadID(byte[] ids)
        {

            i2c_Start();
            i2c_SendByte(_ispWrAddr);
            i2c_SendByte(_wrCmd);
            i2c_SendByte(0x9F);
            i2c_Stop();
            i2c_Delay();

            i2c_Start();
            i2c_SendByte(_ispWrAddr);
            i2c_SendByte(_rdCmd);
            i2c_Stop();

            i2c_Start();
            i2c_SendByte(_ispRdAddr);
            //read manufacturer ID
            ids[0] = i2c_ReceiveByte(true);

            //memory type
            ids[1] = i2c_ReceiveByte(true);

            //read device ID without ack
            ids[2] = i2c_ReceiveByte(false);
            i2c_Stop();
            ISP_EndCmd();
        }

        /// <summary>
        /// Sends 0xAB with three zero bytes, reads two bytes and looks them up under command 0xAB.
        /// </summary>
        private static void SPI_ReadID_SST_PMC()
        {
            i2c_Start();
            i2c_SendByte(_ispWrAddr);
            i2c_SendByte(_wrCmd);
            i2c_SendByte(0xAB);
            i2c_SendByte(0x00);
            i2c_SendByte(0x00);
            i2c_SendByte(0x00);
            i2c_Stop();
            i2c_Delay();

            i2c_Start();
            i2c_SendByte(_ispWrAddr);
            i2c_SendByte(_rdCmd);
            i2c_Stop();

            i2c_Start();
            i2c_SendByte(_ispRdAddr);

            //read manufacturer ID
            byte b0 = i2c_ReceiveByte(true);

            //read device ID without ack
            byte b1 = i2c_ReceiveByte(false);

            i2c_Stop();
            ISP_EndCmd();
            FindFlashType(0xAB, b0, b1);
            // When no entry even matched the manufacturer, it retries with a 0x9F read. Here the
            // first byte read goes to b1 and the second to b0, and the lookup runs only if the
            // third byte equals _PM25LD020.
            if (_currentDetect.BrandName == (byte)MBrandNameType.SFB_Max)
            {
                i2c_Start();
                i2c_SendByte(_ispWrAddr);
                i2c_SendByte(_wrCmd);
                i2c_SendByte(0x9F);
                i2c_Stop();
                i2c_Delay();

                i2c_Start();
                i2c_SendByte(_ispWrAddr);
                i2c_SendByte(_rdCmd);
                i2c_Stop();

                i2c_Start();
                i2c_SendByte(_ispRdAddr);

                //read manufacturer ID
                b1 = i2c_ReceiveByte(true);
                b0 = i2c_ReceiveByte(true);

                //memory type
                byte b2 = i2c_ReceiveByte(false);

                i2c_Stop();
                ISP_EndCmd();

                if (b2 == _PM25LD020)
                {
                    FindFlashType(0xAB, b0, b1);
                }

            }
        }

        /// <summary>
        /// Sends cEON_READ_ID with three zero bytes and waits 1000 microseconds before requesting
        /// the reply. It looks up the two bytes read under that same command value.
        /// </summary>
        private static void SPI_ReadID_Eon()
        {
            i2c_Start();
            i2c_SendByte(_ispWrAddr);
            i2c_SendByte(_wrCmd);
            //dummy 10 clocks after ad cmd
            i2c_SendByte(cEON_READ_ID);
            i2c_SendByte(0x00);
            i2c_SendByte(0x00);
            i2c_SendByte(0x00);
            i2c_Stop();

            i2c_Delay(1000);
            i2c_Start();
            i2c_SendByte(_ispWrAddr);
            i2c_SendByte(_rdCmd);
            i2c_Stop();
            i2c_Delay();

            i2c_Start();
            i2c_SendByte(_ispRdAddr);

            //read memory type and memory density
            byte b0 = i2c_ReceiveByte(true);

            //read device ID without ack
            byte b1 = i2c_ReceiveByte(false);
            i2c_Stop();
            ISP_EndCmd();

            FindFlashType(cEON_READ_ID, b0, b1);
        }

        /// <summary>
        /// Reads three bytes after 0x9F: b0 first, b2 second, b1 third. When b0 is
        /// cGD_ManufactureID, the middle byte goes to FindGDFlashType as the model. Otherwise the
        /// middle byte is dropped and only b0 and b1 are matched under command 0x9F.
        /// </summary>
        private static void SPI_ReadID_MXIC()
        {
            i2c_Start();
            i2c_SendByte(_ispWrAddr);
            i2c_SendByte(_wrCmd);
            i2c_SendByte(0x9F);
            i2c_Stop();
            i2c_Delay();

            i2c_Start();
            i2c_SendByte(_ispWrAddr);
            i2c_SendByte(_rdCmd);
            i2c_Stop();

            i2c_Start();
            i2c_SendByte(_ispRdAddr);

            //read manufacturer ID
            byte b0 = i2c_ReceiveByte(true);

            byte b2 = i2c_ReceiveByte(true);
            //read device ID without ack
            byte b1 = i2c_ReceiveByte(false);
            i2c_Stop();
            ISP_EndCmd();
            if (b0 == cGD_ManufactureID)
            {
                FindGDFlashType(0x9F, b0, b2, b1);
            }
            else
            {
                FindFlashType(0x9F, b0, b1);
            }
        }

        /// <summary>
        /// Tries 0x90 with three zero bytes first. If that leaves DeviceClass at 0xff, it reads
        /// three bytes after 0x9F, discards the middle one, and looks up the first and third under
        /// command 0x90 again.
        /// </summary>
        private static void SPI_ReadID_Winbond()
        {
            i2c_Start();
            i2c_SendByte(_ispWrAddr);
            i2c_SendByte(_wrCmd);
            i2c_SendByte(0x90);
            i2c_SendByte(0x00);
            i2c_SendByte(0x00);
            i2c_SendByte(0x00);
            i2c_Stop();
            i2c_Delay(1000);

            i2c_Start();
            i2c_SendByte(_ispWrAddr);
            i2c_SendByte(_rdCmd);
            i2c_Stop();
            i2c_Delay();

            i2c_Start();
            i2c_SendByte(_ispRdAddr);

            //read manufacturer ID
            byte b0 = i2c_ReceiveByte(true);

            //read device ID without ack
            byte b1 = i2c_ReceiveByte(false);
            i2c_Stop();
            ISP_EndCmd();
            FindFlashType(0x90, b0, b1);
            if (_currentDetect.DeviceClass == 0xff)
            {
                i2c_Start();
                i2c_SendByte(_ispWrAddr);
                i2c_SendByte(_wrCmd);
                i2c_SendByte(0x9F);
                i2c_Stop();
                i2c_Delay(1000);

                i2c_Start();
                i2c_SendByte(_ispWrAddr);
                i2c_SendByte(_rdCmd);
                i2c_Stop();

                i2c_Start();
                i2c_SendByte(_ispRdAddr);

                //read manufacturer ID
                b0 = i2c_ReceiveByte(true);

                //dummy byte
                i2c_ReceiveByte(true);
                //read device ID without ack
                b1 = i2c_ReceiveByte(false);
                i2c_Stop();
                ISP_EndCmd();
                FindFlashType(0x90, b0, b1);
            }
        }

        /// <summary>
        /// Returns the table entry of the last successful lookup. When DeviceClass is 0xff it
        /// returns a new default FLASHTYPE instead, and the erase, program, status and size-check
        /// code then read their brand, timings and size from that.
        /// </summary>
        public static FLASHTYPE Flash
        {
            get
            {
                if (_currentDetect.DeviceClass != 0xff)
                {
                    return _lstFlashType[_currentDetect.DeviceIndex];
                }
                else
                    return new FLASHTYPE();
            }
        }

        /// <summary>
        /// Probes in a fixed order and returns the table index from the first probe that yields a
        /// device match, or 0xff when none does. The JEDEC read runs first because it is the only
        /// one compared on all three ID bytes. Each probe resets _currentDetect, so after a total
        /// miss the state reflects the last probe.
        /// </summary>
        public static byte SPI_Read_ID()
        {
            InitFlashType();
            byte[] id = new byte[3];
            //start read id, for some isp is easy program id2 error
            JEDEC_Standard_ReadID(id);
            JEDEC_FindFlashType(id[0], id[1], id[2]);
            if (_currentDetect.DeviceClass != 0xff)
                return _currentDetect.DeviceIndex;
            SPI_ReadID_Winbond();
            if (_currentDetect.DeviceClass != 0xff)
                return _currentDetect.DeviceIndex;
            SPI_ReadID_SST_PMC();
            if (_currentDetect.DeviceClass != 0xff)
                return _currentDetect.DeviceIndex;
            SPI_ReadID_MXIC();
            if (_currentDetect.DeviceClass != 0xff)
                return _currentDetect.DeviceIndex;
            SPI_ReadID_Eon();
            if (_currentDetect.DeviceClass != 0xff)
                return _currentDetect.DeviceIndex;
            return 0xff;
        }

        /// <summary>
        /// Forwards cReadStatus, requests the reply and reads a single byte with a NAK. The initial
        /// 0x01 is always replaced by the byte received.
        /// </summary>
        public static byte ISP_ReadChipStatus()
        {
            //Status bit7:SRP/SPP. bit5:BP2, bits bit4:BP1. bits bit3:BP0.      bits bit2:WEL. bits bit1:BUSY
            byte flashStatus = 0x01;
            i2c_Start();
            i2c_SendByte(_ispWrAddr);
            //send command             
            i2c_SendByte(_wrCmd);
            //send Read command
            i2c_SendByte(cReadStatus);
            i2c_Stop();
            i2c_Delay();

            i2c_Start();
            //send command
            i2c_SendByte(_ispWrAddr);
            //send Read command
            i2c_SendByte(_rdCmd);
            i2c_Stop();
            i2c_Delay();

            i2c_Start();
            i2c_SendByte(_ispRdAddr);
            //receive status without ack
            flashStatus = i2c_ReceiveByte(false);
            i2c_Stop();
            ISP_EndCmd();
            return flashStatus;
        }

        private static void SerialFlash_PMC_SPAErase()
        {
            byte[] eraseCmdSequence = new byte[] { 0x55, 0xAA, 0x80, 0xAA, 0x2B };
            byte[] wrCmdSequence = new byte[4];
            ISP_WriteEnable();
            for (int i = 0; i < eraseCmdSequence.Length; i++)
            {
                wrCmdSequence[0] = eraseCmdSequence[i];
                ISP_WriteData(wrCmdSequence);
            }
            i2c_Delay();
        }

        /// <summary>
        /// Reads the status up to maxRetryCnt times and waits 1 ms after each read with bit 0 set.
        /// It returns false as soon as bit 0 is clear, so a limit of 40 allows about 40 ms of
        /// waiting. A limit of zero or less returns true without reading the chip.
        /// </summary>
        public static bool ISP_IsBusy(int maxRetryCnt = 1)
        {
            int i = 0;
            bool isBusy = true;
            while ((maxRetryCnt > i++))
            {
                if ((ISP_ReadChipStatus() & 0x01) == 0x01)
                {
                    isBusy = true;
                    WinIOLib.DelayMs(1);
                }
                else
                {
                    isBusy = false;
                    break;
                }
            }
            return isBusy;
        }

        /// <summary>
        /// Fails when _progStartAddr plus _progSize exceeds Flash.DeviceSize. For example, 0x20000
        /// bytes at offset 0x70000 end at 0x90000 and fail against a DeviceSize of 0x80000.
        /// </summary>
        public static bool ISP_CheckAvaliableSize()
        {
            if ((_progSize + _progStartAddr) > Flash.DeviceSize) return false;
            return true;
        }

        /// <summary>
        /// Only the next erase, program, verify and read-back calls use the new offset, and
        /// InitBinaryFile leaves it unchanged.
        /// </summary>
        public static void SetStartAddress(uint startAddr)
        {
            _progStartAddr = startAddr;
        }
        /// <summary>
        /// Uses a 64 KiB block erase where the address is block-aligned and a whole block remains,
        /// and a 4 KiB sector erase elsewhere. For example, offset 0x1000 with size 0x20000 gives
        /// fifteen sector erases up to 0x10000, one block erase, then one sector erase for the last
        /// 0x1000 bytes.
        /// </summary>
        public static bool ISP_Erase()
        {
            byte eraseCmd = _blockEraseCmd;
            UInt32 eraseSize = _blockSize;
            uint cnt = 0;

            UpdateProgress((int)_progSize, 0, "Erase...");

            bool flashIsBusy = false;

            while (cnt < _progSize)
            {
                if ((_progSize - cnt) >= _blockSize && ((cnt + _progStartAddr) & (_blockSize - 1)) == 0)
                {
                    eraseCmd = _blockEraseCmd;
                    eraseSize = _blockSize;
                }
                else
                {
                    eraseCmd = _sectorEraseCmd;
                    eraseSize = _sectorSize;
                }
                // Each erase needs its own write enable. The three address bytes carry the flash
                // address with the most significant byte first.
                ISP_WriteEnable();
                i2c_Delay();
                //erase sector for MX
                byte[] buff = new byte[4];
                buff[0] = eraseCmd;
                buff[1] = (byte)((cnt + _progStartAddr) >> 16);
                buff[2] = (byte)((cnt + _progStartAddr) >> 8);
                buff[3] = (byte)((cnt + _progStartAddr) & 0xff);
                ISP_WriteData(buff);
                
                // Sector and block erases share the BlockErase retry limit. A chip still busy
                // after that limit stops the whole erase and reports failure at the current count.
                flashIsBusy = ISP_IsBusy(Flash.TakeTime.BlockErase);
                if (flashIsBusy)
                {
                    UpdateProgress((int)_progSize, (int)cnt, "Erase flash procedure is Fail.");
                    return false;
                }
                UpdateProgress((int)_progSize, (int)cnt, "Erase...");
                cnt += eraseSize;

            }
            UpdateProgress((int)_progSize, (int)_progSize, "Erase flash procedure is Done.");
            return true;
        }

        /// <summary>
        /// Fills pBuf from flash at _progStartAddr in 1024-byte bursts, ignoring _progSize. Each
        /// burst stores all 1024 bytes, so pBuf.Length must be a multiple of _verifySize.
        /// </summary>
        public static bool ISP_Uplad(byte[] pBuf)
        {
            int newProgSize = pBuf.Length;
            byte[] data = new byte[] { _wrCmd, _verfiyCmd, 0, 0, 0 };
            //when end of read burst, must write 0xff, or it will trigger next read byte.
            byte rdByte = 0x00;
            UpdateProgress(newProgSize, 0, "Upload...");
            for (uint burst = 0; burst < newProgSize; burst += _verifySize)
            {
                data[0] = _wrCmd;
                data[1] = _verfiyCmd;
                // For example, burst 0x400 at offset 0x10000 gives the address bytes 0x01, 0x04,
                // 0x00.
                data[2] = (byte)((burst + _progStartAddr) >> 16);
                data[3] = (byte)((burst + _progStartAddr) >> 8);
                data[4] = (byte)((burst + _progStartAddr) & 0xff);
                // The address write goes straight to the controller with no _endCmd after it. The
                // end command is sent only once the whole burst has been read.
                _i2cCtrl.WriteData(_ispWrAddr, data);
                i2c_Start();
                i2c_SendByte(_ispWrAddr);
                i2c_SendByte(_rdCmd);
                i2c_Start();
                i2c_SendByte(_ispRdAddr);
                for (int i = 0; i < _verifySize; i++)
                {
                    if (i < (_verifySize - 1))
                        rdByte = i2c_ReceiveByte(true);
                    else
                        rdByte = i2c_ReceiveByte(false);
                    pBuf[burst + i] = rdByte;
                }
                i2c_Stop();
                ISP_EndCmd();
                UpdateProgress(newProgSize, (int)burst, "Upload...");
            }
            UpdateProgress(newProgSize, newProgSize, "Upload procedure is done.");
            return true;
        }

        /// <summary>
        /// With pBuf null, every byte must be 0xFF, which is the blank check. Otherwise each byte
        /// is compared with pBuf at the same offset, so pBuf must cover _progSize rounded up to
        /// 1024. A failed burst sets isVerifyFail; the pass that follows steps back by 1024 to read
        /// the same burst again, and a fourth failure in a row returns false.
        /// </summary>
        public static bool ISP_Verify(byte[] pBuf = null)
        {
            byte[] data = new byte[] { _wrCmd, _verfiyCmd, 0, 0, 0 };
            //when end of read burst, must write 0xff, or it will trigger next read byte.
            byte rdCode = 0x00;
            bool isVerifyFail = false;
            int continuousFail = 0;

            if (pBuf == null)
                UpdateProgress((int)_progSize, 0, "Blank check...");
            else
                UpdateProgress((int)_progSize, 0, "Verify...");
            for (uint burst = 0; burst < _progSize; burst += _verifySize)
            {
                if (isVerifyFail == true)
                {
                    burst -= _verifySize;
                    isVerifyFail = false;
                }
                data[0] = _wrCmd;
                data[1] = _verfiyCmd;
                data[2] = (byte)((burst + _progStartAddr) >> 16);
                data[3] = (byte)((burst + _progStartAddr) >> 8);
                data[4] = (byte)((burst + _progStartAddr) & 0xff);
                _i2cCtrl.WriteData(_ispWrAddr, data);
                i2c_Start();
                i2c_SendByte(_ispWrAddr);
                i2c_SendByte(_rdCmd);
                i2c_Start();
                i2c_SendByte(_ispRdAddr);
                for (int i = 0; i < _verifySize; i++)
                {
                    if (i < (_verifySize - 1))
                        rdCode = i2c_ReceiveByte(true);
                    else
                        rdCode = i2c_ReceiveByte(false);
                    if ((rdCode != 0xff) && (pBuf == null))     //for blank check
                    {
                        isVerifyFail = true;
                        continuousFail++;
                        break;
                    }
                    else
                    {
                        if (pBuf != null && pBuf[(burst + i)] != rdCode)     //for ISP verify
                        {
                            isVerifyFail = true;
                            continuousFail++;
                            break;
                        }
                    }
                }
                if (isVerifyFail)
                    i2c_ReceiveByte(false);     //end the read with a NAK, or the slave holds SDA through the stop
                i2c_Stop();
                ISP_EndCmd();


                // A clean burst resets the run of failures, so only failures with no success
                // between them count toward the limit.
                if (isVerifyFail == false)
                {
                    continuousFail = 0;
                }
                else
                {
                    if (continuousFail > 3)
                    {
                        if (pBuf == null)
                            UpdateProgress((int)_progSize, (int)burst, "Blank check procedure is fail.");
                        else
                            UpdateProgress((int)_progSize, (int)burst, "Verification procedure is fail.");
                        return false;
                    }
                }
                if (pBuf == null)
                    UpdateProgress((int)_progSize, (int)burst, "Blank check...");
                else
                    UpdateProgress((int)_progSize, (int)burst, "Verify...");
            }
            if (pBuf == null)
                UpdateProgress((int)_progSize, (int)_progSize, "Blank check procedure is done.");
            else
                UpdateProgress((int)_progSize, (int)_progSize, "Verification procedure is done.");
            return true;
        }

        /// <summary>
        /// True when all pageSize bytes from startIdx are 0xFF. The caller must keep startIdx plus
        /// pageSize inside pBuf.
        /// </summary>
        private static bool IsBlankPage(byte[] pBuf, uint startIdx, uint pageSize)
        {
            uint endIdx = startIdx + pageSize;
            for (uint i = startIdx; i < endIdx; i++)
            {
                if (pBuf[i] != 0xff) return false;
            }
            return true;
        }

        /// <summary>
        /// Programs _progSize bytes in 256-byte pages and skips pages that are all 0xFF, the value
        /// erased flash reads as. Each page gets its own write enable and is sent as opcode, three
        /// address bytes and 256 data bytes. It is then polled for up to Flash.TakeTime.Program
        /// attempts. pBuf must hold _progSize rounded up to 256, which the 4096 rounding in
        /// InitBinaryFile provides.
        /// </summary>
        public static bool ISP_Program(byte[] pBuf)
        {
            byte[] wrCmdSequence = new byte[256 + 4];
            UpdateProgress((int)_progSize, 0, "Update firmware...");
            for (uint pgIdx = 0; pgIdx < _progSize; pgIdx += 0x100)
            {
                if (!(IsBlankPage(pBuf, pgIdx, 256)))
                {
                    wrCmdSequence[0] = _pageWrCmd;
                    wrCmdSequence[1] = (byte)((pgIdx + _progStartAddr) >> 16);
                    wrCmdSequence[2] = (byte)((pgIdx + _progStartAddr) >> 8);
                    wrCmdSequence[3] = (byte)((pgIdx + _progStartAddr) & 0xff);
                    Array.Copy(pBuf, pgIdx, wrCmdSequence, 4, 0x100);
                    ISP_WriteEnable();
                    ISP_WriteData(wrCmdSequence);
                    if (ISP_IsBusy(Flash.TakeTime.Program))
                    {
                        UpdateProgress((int)_progSize, (int)pgIdx, "Update firmware procedure is fail.");
                        return false;
                    }
                    // Programmed pages report progress with an empty message, and skipped pages
                    // report nothing.
                    UpdateProgress((int)_progSize, (int)pgIdx, string.Empty);
                }
            }
            UpdateProgress((int)_progSize, (int)_progSize, "Update firmware procedure is done.");
            return true;
        }

        /// <summary>
        /// Reads the whole file, drops trailing 0xFF bytes and rounds the kept length up to a
        /// multiple of 4096. That length becomes _progSize, and the returned buffer of that size is
        /// padded with 0xFF. A missing file returns null and leaves _progSize unchanged. A file of
        /// only 0xFF bytes gives a size of zero and an empty buffer.
        /// </summary>
        public static byte[] InitBinaryFile(string filepath)
        {
            UInt32 cnt = 0;
            byte[] pBuf = null;
            if (File.Exists(filepath) == false)
            {
                return null;
            }
            //'clear
            UInt32 len = 0;

            using (BinaryReader br = new BinaryReader(File.Open(filepath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                pBuf = br.ReadBytes((int)br.BaseStream.Length);
            }
            // len ends as one past the last byte that is not 0xFF. A file whose last such byte is
            // at index 5000 gives 5001.
            foreach (byte b in pBuf)
            {
                if (b != 0xff)
                {
                    len = cnt + 1;
                }
                cnt++;
            }
            //'sector alignment
            if ((len & (_sectorSize - 1)) > 0)
            {
                len = ((len + _sectorSize) & (0xffffff - (_sectorSize - 1)));

            }
            //'init 
            _progSize = len;
            byte[] buf = new byte[_progSize];
            // The padded tail reads as erased, so ISP_Program skips it and a verify against this
            // buffer expects 0xFF there.
            for (int idx = 0; idx < buf.Length; idx++) buf[idx] = 0xff;
            int sz = pBuf.Length;
            // Copies the shorter of the two lengths. Trimmed trailing bytes are dropped, and a
            // file shorter than the rounded size fills only the start of the buffer.
            if (buf.Length < pBuf.Length) sz = buf.Length;
            Array.Copy(pBuf, buf, sz);
            return buf;

        }
    }
}
