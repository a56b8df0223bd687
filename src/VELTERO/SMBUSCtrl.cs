/*
 * Drives an SMBus controller whose byte registers sit at fixed offsets from a base address,
 * reading and writing each one through WinIOLib's physical-memory byte accessors. SetBaseAddr must
 * be set before any transfer, because every register address is derived from it. Each WriteData
 * overload first checks the status error bit. It then loads the slave, command and data registers
 * and writes the control register last. It polls the status register until the finish bit appears
 * or a timeout passes. On success the status register is written with bit 7 before true is
 * returned.
 */
using System;

namespace VELTERO
{
    public static class SMBUSCtrl
    {
        private const byte _BIT0 = 0x01;
        private const byte _BIT1 = 0x02;
        private const byte _BIT2 = 0x04;
        private const byte _BIT3 = 0x08;
        private const byte _BIT4 = 0x10;
        private const byte _BIT5 = 0x20;
        private const byte _BIT6 = 0x40;
        private const byte _BIT7 = 0x80;


        /// <summary>
        /// Base of the register block, to which each register property adds a fixed offset; for
        /// example, a base of 0xF000 puts CtrlReg at 0xF002 and BlockDataReg at 0xF007.
        /// </summary>
        private static uint _baseAddr;
        public static uint SetBaseAddr
        {
            set { _baseAddr = value; }
            get { return _baseAddr; }
        }

        #region SMBUS寄存器地址

        static private uint StatusRegAddr
        {
            get { return _baseAddr + 0x0; }
        }

        static private uint CtrlRegAddr
        {
            get { return _baseAddr + 0x2; }
        }

        static private uint CmdRegAddr
        {
            get { return _baseAddr + 0x3; }
        }

        static private uint SlvRegAddr
        {
            get { return _baseAddr + 0x4; }
        }

        static private uint Data0RegAddr
        {
            get { return _baseAddr + 0x5; }
        }
        static private uint Data1RegAddr
        {
            get { return _baseAddr + 0x6; }
        }

        static private uint BlockDataRegAddr
        {
            get { return _baseAddr + 0x7; }
        }

        #endregion

        #region SMBUS数据存取

        /// <summary>
        /// Each getter and setter is one WinIOLib byte access, so a statement such as StatusReg |=
        /// _BIT0 performs a separate hardware read and write.
        /// </summary>
        static private byte StatusReg
        {
            set { WinIOLib.SetMemU8Val(SMBUSCtrl.StatusRegAddr, value); }
            get { return WinIOLib.GetMemU8Val(SMBUSCtrl.StatusRegAddr); }
        }

        static private byte CtrlReg
        {
            set { WinIOLib.SetMemU8Val(SMBUSCtrl.CtrlRegAddr, value); }
            get { return WinIOLib.GetMemU8Val(SMBUSCtrl.CtrlRegAddr); }
        }

        static private byte CmdReg
        {
            set { WinIOLib.SetMemU8Val(SMBUSCtrl.CmdRegAddr, value); }
            get { return WinIOLib.GetMemU8Val(SMBUSCtrl.CmdRegAddr); }
        }


        static private byte SlvReg
        {
            set { WinIOLib.SetMemU8Val(SMBUSCtrl.SlvRegAddr, value); }
            get { return WinIOLib.GetMemU8Val(SMBUSCtrl.SlvRegAddr); }
        }

        static private byte Data0Reg
        {
            set { WinIOLib.SetMemU8Val(SMBUSCtrl.Data0RegAddr, value); }
            get { return WinIOLib.GetMemU8Val(SMBUSCtrl.Data0RegAddr); }
        }

        static private byte Data1Reg
        {
            set { WinIOLib.SetMemU8Val(SMBUSCtrl.Data1RegAddr, value); }
            get { return WinIOLib.GetMemU8Val(SMBUSCtrl.Data1RegAddr); }
        }

        static private byte BlockDataReg
        {
            set { WinIOLib.SetMemU8Val(SMBUSCtrl.BlockDataRegAddr, value); }
            get { return WinIOLib.GetMemU8Val(SMBUSCtrl.BlockDataRegAddr); }
        }
        #endregion

        /// <summary>
        /// Stores exactly 0x80 into the whole status register, so every other bit is written as
        /// zero in the same store.
        /// </summary>
        static private void SetByteDoneStatus()
        {
            StatusReg = _BIT7;
        }

        /// <summary>
        /// 设置或获取目前SMBUS是否忙碌状态
        /// </summary>
        static private bool IsBusy
        {
            set
            {
                if (value)
                    StatusReg |= _BIT0;
                else
                    StatusReg &= unchecked((byte)~_BIT0);
            }
            get
            {
                if ((StatusReg & _BIT0) == _BIT0)
                    return true;
                else
                    return false;
            }
        }

        /// <summary>
        /// Masking off the sign bit keeps the value between 0 and int.MaxValue even when
        /// Environment.TickCount is negative.
        /// </summary>
        static private int GetTickCount()
        {
            unchecked
            {
                return Environment.TickCount & int.MaxValue;
            }
        }

        /// <summary>
        /// 检查是否忙碌
        /// </summary>
        /// <param name="ms"></param>
        /// <returns></returns>
        static private bool CheckBusy(int ms)
        {
            // Polls until status bit 0 is set or ms milliseconds of tick time pass, pausing for
            // DelayUs's default interval between reads. After a timeout, one last IsBusy read
            // decides the result.
            int dw = GetTickCount();

            while (GetTickCount() - dw < ms)
            {
                if (IsBusy)
                    return true;

                VELTERO.WinIOLib.DelayUs();
            }

            return IsBusy;
        }

        static private bool CheckFinish(int ms)
        {
            // Uses the same polling loop as CheckBusy but waits for status bit 1. WriteData passes
            // 20, so it waits up to about 20 ms, with a default 10 us pause between reads.
            int dw = GetTickCount();

            while (GetTickCount() - dw < ms)
            {
                if (IsFinishLastCmd == true)
                    return true;
                VELTERO.WinIOLib.DelayUs();
            }

            return IsFinishLastCmd;
        }




        /// <summary>
        /// 检查是否完成上次命令
        /// 当出错时直接返回是否完成
        /// </summary>
        static private bool IsFinishLastCmd
        {
            set
            {
                if (value)
                    StatusReg |= _BIT1;
                else
                    StatusReg &= unchecked((byte)~_BIT1);

            }
            get
            {
                if ((StatusReg & _BIT1) == _BIT1)
                    return true;
                else
                    return false;
            }
        }

        /// <summary>
        /// Tests status bit 2. Nothing in this class clears it, so while it stays set every
        /// WriteData overload returns false.
        /// </summary>
        static private bool IsDevErr()
        {
            //设备错误
            if ((StatusReg & _BIT2) == _BIT2)
                return true;

            return false;
        }




        /// <summary>
        /// 发送单位数据
        /// </summary>
        /// <param name="val"></param>
        /// <returns></returns>
        static public bool WriteData(byte val)
        {
            // The check comes before any register is written, so an error leaves the registers as
            // they were.
            if (IsDevErr())
            {
                return false;
            }

            SlvReg = val;
            CtrlReg = 0x40;

            // On success the done status is written and true is returned; on timeout the status is
            // left untouched and false is returned.
            if (CheckFinish(20))
            {
                SetByteDoneStatus();
                return true;
            }

            return false;
        }

        /// <summary>
        /// 发送单位数据
        /// </summary>
        /// <param name="slvAddr"></param>
        /// <param name="val"></param>
        /// <returns></returns>
        static public bool WriteData(byte slvAddr, byte val)
        {
            if (IsDevErr()) return false;

            SlvReg = slvAddr;
            CmdReg = val;
            CtrlReg = 0x45;

            if (CheckFinish(20))
            {
                SetByteDoneStatus();
                return true;
            }
            return false;
        }



        static public bool WriteData(byte slvAddr, byte offset, byte val)
        {
            if (IsDevErr()) return false;

            SlvReg = slvAddr;
            CmdReg = offset;
            Data0Reg = val;
            CtrlReg = 0x49;

            if (CheckFinish(20))
            {
                SetByteDoneStatus();
                return true;
            }
            return false;
        }
        static public bool WriteData(byte slvAddr, byte offset, byte val0, byte val1)
        {
            if (IsDevErr()) return false;

            SlvReg = slvAddr;
            CmdReg = offset;
            Data0Reg = val0;
            Data1Reg = val1;
            CtrlReg = 0x4D;

            if (CheckFinish(20))
            {
                SetByteDoneStatus();
                return true;
            }
            return false;
        }



        /// <summary>
        /// Dispatches on length, with arr[0] always becoming the command byte. One to three bytes
        /// reuse the fixed-size overloads; for example, a 3-byte array calls WriteData(slvAddr,
        /// arr[0], arr[1], arr[2]).
        /// </summary>
        static public bool WriteData(byte slvAddr, byte[] arr)
        {
            if (IsDevErr()) return false;

            if (arr == null) return false;

            switch (arr.Length)
            {
                case 1: return WriteData(slvAddr, arr[0]);
                case 2: return WriteData(slvAddr, arr[0], arr[1]);
                case 3: return WriteData(slvAddr, arr[0], arr[1], arr[2]);
                default:
                    // In the block path the first three bytes fill the command, Data0 and block
                    // data registers before the control write. Data0 then holds the count of bytes
                    // still to send.
                    SlvReg = slvAddr;
                    CmdReg = arr[0];
                    Data0Reg = arr[1];
                    BlockDataReg = arr[2];
                    CtrlReg = 0x5D;
                    // The byte cast keeps the low 8 bits of the remaining count; a 5-byte array
                    // gives 2.
                    Data0Reg = (byte)(arr.Length - 3);
                    // Waits up to 1 ms for the busy bit; if it never sets, false is returned
                    // before any remaining byte is sent.
                    if (!CheckBusy(1)) return false;

                    Data0Reg = (byte)(arr.Length - 3);
                    // Each remaining byte goes to the block data register, after which the busy
                    // bit is cleared and polled again for up to 1 ms. For a 5-byte array this runs
                    // for arr[3] and arr[4].
                    for (int i = 3; i < arr.Length; ++i)
                    {
                        BlockDataReg = arr[i];
                        IsBusy = false;
                        CheckBusy(1);
                    }

                    // After a default DelayUs pause, the control register is written once more and
                    // true is returned.
                    VELTERO.WinIOLib.DelayUs();
                    CtrlReg = 0x02;
                    return true;
            }
        }
    }
}
