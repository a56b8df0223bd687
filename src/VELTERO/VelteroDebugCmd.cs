/*
 * Sends debug, register and framed data commands to a target chip over a shared software I2C
 * controller, which InitI2CCtrl must set before any other call. Debug commands and register access
 * go to one fixed write address, and ISP entry goes to another. ReadReg and WriteReg build on
 * these to perform the read-modify-write steps in DisableWritePortect. DDC_Write frames a payload
 * with a length byte and an XOR checksum. DDC_Read writes such a frame, waits and reads a reply,
 * and DDC_WriteEDID, DDC_ReadChkSum and DDC_FWVersion use that pair to send data in 32-byte blocks
 * and to parse replies.
 */
using System;

namespace VELTERO
{
    public static class VelteroDebugCmd
    {
        /// <summary>
        /// Shared by every method and null until InitI2CCtrl runs, so a command issued earlier
        /// throws NullReferenceException.
        /// </summary>
        static private ISimI2CCtrl _i2cCtrl;

        #region SIMI2C Cmd

        /// <summary>
        /// Single-bit masks; the register steps set bits by OR with a mask and clear them by AND
        /// with its complement.
        /// </summary>
        private const byte _BIT0 = 0x01;
        private const byte _BIT1 = 0x02;
        private const byte _BIT2 = 0x04;
        private const byte _BIT3 = 0x08;
        private const byte _BIT4 = 0x10;
        private const byte _BIT5 = 0x20;
        private const byte _BIT6 = 0x40;
        private const byte _BIT7 = 0x80;

        /// <summary>
        /// Register reads go back through 0xb3, because ReadData adds one to this address for its
        /// read phase.
        /// </summary>
        private const byte _slvWrAddr = 0xb2; //SIMI2C Slave WriteAddress
        private const byte _ispWrAddr = 0x92; //ISP I2CSlave WriteAddress

        private const byte _wrCmd = 0x10;
        private const byte _rdCmd = 0x11;
        private const byte _endCmd = 0x12;
        private const byte _ispExitCmd = 0x24;

        #endregion

        /// <summary>
        /// 初始化SimI2C控制器
        /// </summary>
        /// <param name="i2cCtrl"></param>
        public static void InitI2CCtrl(ISimI2CCtrl i2cCtrl)
        {
            _i2cCtrl = i2cCtrl;
        }

        /// <summary>
        /// 进入Debug模式
        /// </summary>
        public static void EnterDebugMode()
        {
            byte[] cmds = new byte[]
            {
                (byte)'S',(byte)'E',(byte)'R',(byte)'D',(byte)'B',
            };
            _i2cCtrl.WriteData(_slvWrAddr, cmds);

            // After the text command, three single-byte commands follow in this fixed order, each
            // in its own write transaction.
            Wait8051();
            I2CUseBus();
            ReShape();
        }

        /// <summary>
        /// 进入SingleSetp模式
        /// </summary>
        public static void EnterSingleStepMode()
        {
            byte[] cmds = new byte[]
            {
                0x10, 0xC0, 0xC1, 0x53,
            };
            _i2cCtrl.WriteData(_slvWrAddr, cmds);
        }
        public static void ExitSingleStepMode()
        {
            byte[] cmds = new byte[]
            {
                0xC0, 0xC1, 0xFF,
            };
            _i2cCtrl.WriteData(_slvWrAddr, cmds);
        }


        /// <summary>
        /// 退出Debug模式
        /// </summary>
        public static void ExitDebugMode()
        {
            byte[] cmds = new byte[]
            {
                0x45,
            };
            _i2cCtrl.WriteData(_slvWrAddr, cmds);
        }

        public static void Wait8051()
        {
            byte[] cmds = new byte[]
            {
                0x37,
            };
            _i2cCtrl.WriteData(_slvWrAddr, cmds);
        }
        public static void I2CUseBus()
        {
            byte[] cmds = new byte[]
            {
                0x35,
            };
            _i2cCtrl.WriteData(_slvWrAddr, cmds);
        }

        public static void ReShape()
        {
            byte[] cmds = new byte[]
            {
                0x71,
            };
            _i2cCtrl.WriteData(_slvWrAddr, cmds);
        }

        public static byte ReadReg(byte bank, byte addr)
        {
            // The three bytes are written, then a repeated start with the read address fetches the
            // single byte that is returned.
            byte[] cmds = new byte[]
            {
                0x10, bank, addr,
            };

            return _i2cCtrl.ReadData(_slvWrAddr, cmds);
        }

        public static void WriteReg(byte bank, byte addr, byte data)
        {
            // Same prefix, bank and address as ReadReg, with the value appended, all in one write
            // transaction.
            byte[] cmds = new byte[]
            {
                0x10, bank, addr, data,
            };

            _i2cCtrl.WriteData(_slvWrAddr, cmds);
        }

        /// <summary>
        /// 解除保护
        /// </summary>
        static public void DisableWritePortect()
        {
            // Debug and single-step mode are entered first. Each following step is a
            // read-modify-write, so each register costs two I2C transactions and keeps the bits
            // outside its mask.
            EnterDebugMode();
            EnterSingleStepMode();

            byte val = 0;
            // Disable auto protect
            val = ReadReg(0x00, 0x63);
            val |= _BIT4;
            WriteReg(0x00, 0x63, val);

            val = ReadReg(0x1b, 0x3c);
            // The unchecked cast is needed because ~ promotes the byte to int: ~0x40 is -65, which
            // as a byte is 0xBF and clears only bit 6.
            val &= unchecked((byte)~_BIT6);
            WriteReg(0x1b, 0x3c, val);

            val = ReadReg(0x1b, 0x3a);
            val |= _BIT6;
            WriteReg(0x1b, 0x3a, val);

            val = ReadReg(0x1b, 0x28);
            val &= unchecked((byte)~(_BIT5 | _BIT3));
            WriteReg(0x1b, 0x28, val);

            val = ReadReg(0x1b, 0x26);
            val |= (_BIT5 | _BIT3);
            WriteReg(0x1b, 0x26, val);

            // This register was changed two steps earlier, so it is read again and BIT0 is ORed
            // into the updated value.
            val = ReadReg(0x1B, 0x26);
            val |= _BIT0;
            WriteReg(0x1B, 0x26, val);

            val = ReadReg(0x1b, 0x28);
            val &= unchecked((byte)~_BIT0);
            WriteReg(0x1b, 0x28, val);

            // WP control as GPI
            val = ReadReg(0x02, 0x01);
            val &= unchecked((byte)~_BIT7);
            WriteReg(0x02, 0x01, val);
            val = ReadReg(0x02, 0x00);
            val |= _BIT7;
            WriteReg(0x02, 0x00, val);

            val = ReadReg(0x1B, 0x26);
            val |= (_BIT2 | _BIT1);
            WriteReg(0x1B, 0x26, val);

            val = ReadReg(0x1B, 0x28);
            val &= unchecked((byte)~(_BIT2 | _BIT1));
            WriteReg(0x1B, 0x28, val);

            // Clear WP Status
            val = ReadReg(0x02, 0x02);
            val |= _BIT0;
            WriteReg(0x02, 0x02, val);

            // Disable Block Lock
            val = ReadReg(0x02, 0x03);
            val &= unchecked((byte)~_BIT0);
            WriteReg(0x02, 0x03, val);

            // Enable Hold as GPO
            val = ReadReg(0x02, 0x26);
            val |= _BIT0;
            WriteReg(0x02, 0x26, val);

            // Clear Hold Status
            val = ReadReg(0x02, 0x28);
            val &= unchecked((byte)~_BIT0);
            WriteReg(0x02, 0x28, val);
        }


        /// <summary>
        /// 进入ISP模式
        /// </summary>
        /// <param name="IsDisableWriteProtect">是否解除保护</param>
        static public void EnterISPMode(bool IsDisableWriteProtect = false)
        {
            if (IsDisableWriteProtect)
                DisableWritePortect();

            // A short delay separates any unlock sequence from the ISP command, which goes to the
            // ISP address rather than the debug address.
            VELTERO.WinIOLib.DelayUs();
            byte[] cmds = new byte[] { (byte)'M', (byte)'S', (byte)'T', (byte)'A', (byte)'R' };
            _i2cCtrl.WriteData(_ispWrAddr, cmds);
        }

        /// <summary>
        /// 写数据到目标芯片
        /// </summary>
        /// <param name="data"></param>
        static public void DDC_Write(byte[] data)
        {
            // Frame layout: two fixed bytes, the length with bit 7 set, the payload, then the XOR
            // of all preceding bytes. For data {0x01, 0xC9} the frame is 6E 51 82 01 C9 75, since
            // 0x6E^0x51^0x82^0x01^0xC9 = 0x75.
            byte dataLen = (byte)(data.Length | 0x80);
            byte checkSum = 0;
            byte[] cmds = new byte[data.Length + 4];

            cmds[0] = 0x6e;
            cmds[1] = 0x51;
            cmds[2] = dataLen;

            Array.Copy(data, 0, cmds, 3, data.Length);

            for (int i = 0; i < cmds.Length - 1; i++)
                checkSum ^= cmds[i];

            cmds[cmds.Length - 1] = checkSum;

            // WriteData(byte[]) sends cmds[0] as the address byte, so the first header byte
            // addresses the target and the rest form the payload.
            _i2cCtrl.WriteData(cmds);
        }

        /// <summary>
        /// 发送数据到从板并读取返回数据
        /// </summary>
        /// <param name="data"></param>
        /// <param name="recvLen"></param>
        /// <returns></returns>
        static public byte[] DDC_Read(byte[] data, int recvLen)
        {
            DDC_Write(data);
            // The 25 ms wait gives the target time to prepare a reply before the read.
            VELTERO.WinIOLib.DelayMs(25);

            byte[] rdCmds = new byte[]{0x6f};
            byte[] recvData = new byte[recvLen];
            // 0x6f is sent as the address byte of the read, and null comes back when it goes
            // unacknowledged in all three tries. Otherwise recvLen bytes are read, with a NACK on
            // the last.
            if (_i2cCtrl.ReadData(recvData, rdCmds))
                return recvData;

            return null;
        }

        /// <summary>
        /// 计算校验和
        /// </summary>
        /// <param name="data"></param>
        /// <param name="startIdx"></param>
        /// <returns></returns>
        static private byte CalCheckSum(byte[] data, int startIdx = 0)
        {
            byte chkSum = 0;
            // XOR of every byte from startIdx to the end; DDC_WriteEDID passes 3 to skip a block's
            // header.
            for (int i = startIdx; i < data.Length; i++)
                chkSum ^= data[i];

            return chkSum;
        }

        /// <summary>
        /// 写EDIDROM数据
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        static public bool DDC_WriteEDID(byte[] data)
        {
            int retryCnt = 0;
            int writeIdx = 0;
            byte chkSum = 0;
            byte recvChkSum = 0;
            // 35 bytes: two fixed header bytes, the block offset, then 32 payload bytes.
            // DDC_Write's length byte for it is 35 | 0x80 = 0xA3.
            byte[] writeData = new byte[35];
            writeData[0] = 0xcc;
            writeData[1] = 0x20;

            // Moves on by 32 bytes only when the checksum read back matches the local one, and
            // five mismatches in a row end the loop. A 128-byte array goes out as blocks at
            // offsets 0, 32, 64 and 96. Array.Copy needs 32 bytes from writeIdx, so the length of
            // data must be a multiple of 32.
            while (writeIdx < data.Length && retryCnt < 5)
            {
                writeData[2] = (byte)writeIdx;
                Array.Copy(data, writeIdx, writeData, 3, 0x20);
                chkSum = CalCheckSum(writeData, 3);
                DDC_Write(writeData);
                // 100 ms lets the target store the block before its checksum is requested.
                VELTERO.WinIOLib.DelayMs(100);

                recvChkSum = DDC_ReadChkSum();
                if (chkSum != recvChkSum)   //重新写
                    retryCnt++;
                else
                {
                    retryCnt = 0;
                    writeIdx += 0x20;
                }
            }

            // True only when the whole array was sent and the last block's checksum matched.
            if (retryCnt == 0 && writeIdx == data.Length)
                return true;

            return false;
        }

        /// <summary>
        /// 读取目标芯片EDIDROM写入的校验和
        /// </summary>
        /// <returns></returns>
        static public byte DDC_ReadChkSum()
        {
            byte[] rBuf = new byte[2];
            rBuf[0] = 0xcc;
            rBuf[1] = 0x8e;

            // A five-byte reply is read, and byte 2 is taken as the checksum only when the low
            // seven bits of byte 1 equal 2. A failed read or any other length byte yields 0.
            byte[] recvData = DDC_Read(rBuf, 5);
            if (recvData == null)
                return 0;

            if ((recvData[1] & 0x7f) == 0x02)
                return recvData[2];

            return 0;
        }

        /// <summary>
        /// 目前版本
        /// </summary>
        /// <returns></returns>
        static public string DDC_FWVersion()
        {
            byte[] rBuf = new byte[2];
            rBuf[0] = 0x01;
            rBuf[1] = 0xc9;

            byte[] recvData = DDC_Read(rBuf, 11);
            byte minor = 0;
            byte major = 0;

            if (recvData == null)
                return "";

            // When the low seven bits of byte 1 equal 8, the version bytes are taken from indexes
            // 8 and 9 of the 11-byte reply; otherwise both stay 0 and the result is "0.00".
            if ((recvData[1] & 0x7f) == 0x08)
            {
                minor = recvData[9];
                major = recvData[8];
            }

            // Minor is padded to two digits, so major 1 and minor 5 give "1.05"; a null reply
            // returns an empty string instead.
            return major.ToString() + "." + minor.ToString("D2");
        }
    }
}
