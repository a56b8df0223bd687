/*
 * Gives byte and 32-bit access to physical memory by loading the WinIo library that matches the
 * process bitness and calling its InitializeWinIo export. It then uses the GetPhyAddr export to
 * turn a physical address into a byte pointer. Every accessor calls Init first, which does the
 * loading once and reports failures through message boxes. The accessors share one cached pointer
 * keyed by the last address mapped, and Close shuts the driver down and resets that cache. The
 * timing helpers busy-wait on the performance counter for microseconds, or on the tick count while
 * pumping window messages for milliseconds.
 */
using System;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices; // for dll import
using System.Windows.Forms;

namespace VELTERO
{
    public class WinIOLib
    {
        /// <summary>
        /// Error flags OR-ed in by Init: 0x1 when the library cannot be loaded and 0x2 when
        /// InitializeWinIo fails. Nothing in this class clears them.
        /// </summary>
        static int _lastErrCode = 0;

        /// <summary>
        /// 是否已经初始化从机
        /// </summary>
        static private bool _IsInit = false;//指明是否已经初始

        /// <summary>
        /// Signature of the GetPhyAddr export, which takes a physical address and returns the byte
        /// pointer that the accessors below read and write through.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public unsafe delegate byte* GetPhyAddrType(IntPtr PhysAddr);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private unsafe delegate bool GetPhysLongType(IntPtr PhysAddr, uint* pPhysVal);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate bool InitializeWinIoType();

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate bool SetPhysLongType(IntPtr PhysAddr, uint PhysVal);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate bool ShutdownWinIoType();

        /// <summary>
        /// Handle of the loaded WinIo module; Close sets it back to IntPtr.Zero.
        /// </summary>
        private static IntPtr _hMod;

        private static WinIOLib.GetPhyAddrType _getPhyAddr;

        /// <summary>
        /// Pointer from the last GetPhyAddr call, which belongs to the address held in _lastAddr.
        /// </summary>
        private unsafe static byte* _pAddr;

        [DllImport("kernel32.dll")]
        static extern short QueryPerformanceCounter(ref long x);// short 为int16
        [DllImport("kernel32.dll")]
        static extern short QueryPerformanceFrequency(ref long x);

        [DllImport("kernel32.dll", EntryPoint = "LoadLibrary")]
        static extern IntPtr LoadLibrary(string DllName);

        [DllImport("kernel32.dll", EntryPoint = "GetProcAddress")]
        static extern IntPtr GetProcAddress(IntPtr hModule, string ProcName);

        [DllImport("kernel32")]
        static extern bool FreeLibrary(IntPtr hModule);


        /// <summary>
        /// 初始化从机
        /// </summary>
        /// <returns></returns>
        private static bool Init()
        {
            //判断是否已经从机
            if (WinIOLib._IsInit)
                return true;

            // IntPtr.Size is 4 in a 32-bit process and 8 in a 64-bit one, so this selects the
            // library of matching bitness.
            if (IntPtr.Size == 4)
                WinIOLib._hMod = WinIOLib.LoadLibrary("WinIo32.dll");
            else
                WinIOLib._hMod = WinIOLib.LoadLibrary("WinIo64.dll");

            // A load failure returns false with _IsInit still false, so the next accessor call
            // tries the load again.
            if (WinIOLib._hMod == IntPtr.Zero)
            {
                _lastErrCode |= 0x1;
                MessageBox.Show("Can't find WinIo dll.\nMake sure the WinIo library files are located in the same directory as your executable file.", "DumpPhys", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                return false;
            }

            try
            {
                IntPtr procAddr = WinIOLib.GetProcAddress(WinIOLib._hMod, "InitializeWinIo");
                if (procAddr != IntPtr.Zero)
                {
                    WinIOLib.InitializeWinIoType initializeWinIo = (WinIOLib.InitializeWinIoType)Marshal.GetDelegateForFunctionPointer(procAddr, typeof(WinIOLib.InitializeWinIoType));
                    // A false return frees the module and leaves _IsInit false, so a later call
                    // starts over with LoadLibrary.
                    if (!initializeWinIo())
                    {
                        _lastErrCode |= 0x2;
                        MessageBox.Show("Error returned from InitializeWinIo.\nMake sure you are running with administrative privileges and that the WinIo library files are located in the same directory as your executable file.", "DumpPhys", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                        WinIOLib.FreeLibrary(WinIOLib._hMod);
                        WinIOLib._IsInit = false;
                        return false;
                    }
                    WinIOLib._getPhyAddr = (WinIOLib.GetPhyAddrType)Marshal.GetDelegateForFunctionPointer(WinIOLib.GetProcAddress(WinIOLib._hMod, "GetPhyAddr"), typeof(WinIOLib.GetPhyAddrType));
                }
                WinIOLib._IsInit = true;
            }
            catch (System.Exception ex)
            {
                // An exception from a delegate lookup is shown, and Init returns false unless
                // _IsInit was already set.
                MessageBox.Show(ex.Message);
            }

            return WinIOLib._IsInit;
        }

        /// <summary>
        /// 关闭WinIO
        /// </summary>
        static public void Close()
        {
            // Because Init runs first, calling Close before any access loads and initialises the
            // driver only to shut it down.
            if (!Init())
                return;

            IntPtr procAddr = WinIOLib.GetProcAddress(WinIOLib._hMod, "ShutdownWinIo");
            if (procAddr != IntPtr.Zero)
            {
                WinIOLib.ShutdownWinIoType shutdownWinIo = (WinIOLib.ShutdownWinIoType)Marshal.GetDelegateForFunctionPointer(procAddr, typeof(WinIOLib.ShutdownWinIoType));
                shutdownWinIo();
                WinIOLib.FreeLibrary(WinIOLib._hMod);
                _IsInit = false;
                _hMod = IntPtr.Zero;
                // Clearing _lastAddr makes the next accessor request a fresh pointer instead of
                // reusing one obtained before shutdown.
                _lastAddr = 0x00;
            }
        }



        /// <summary>
        /// 得到物理地址指针
        /// </summary>
        /// <param name="addr"></param>
        /// <returns></returns>
        static unsafe public byte* GetPhyMemAddr(uint addr)
        {
            if (!Init())
                return null;

            IntPtr phyAddr  = IntPtr.Zero;
            try
            {
                // In a 32-bit process the value goes through int, so the IntPtr keeps the same
                // 32-bit pattern. If a conversion throws, the message is shown and IntPtr.Zero is
                // passed to GetPhyAddr.
                if (IntPtr.Size == 4)
                    phyAddr = new IntPtr((int)addr);
                else
                    phyAddr = (IntPtr)addr;
            }
            catch (System.Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
            return _getPhyAddr(phyAddr);
        }

        /// <summary>
        /// Scratch buffer reused by every GetMemU32Val call.
        /// </summary>
        private static byte[] _recvVals = new byte[4];

        /// <summary>
        /// Address whose pointer is cached in _pAddr, shared by the byte and 32-bit accessors.
        /// Alternating addresses, as SMBUSCtrl does between its status and control registers,
        /// therefore calls GetPhyAddr on every switch.
        /// </summary>
        private static uint _lastAddr = 0x00;

        unsafe static public uint GetMemU32Val(uint addr)
        {
            if (!Init())
                return 0;

            if (_lastAddr != addr)
            {
                _pAddr = _getPhyAddr((IntPtr)addr);
                _lastAddr = addr;
            }

            _recvVals[0] = _pAddr[0];
            _recvVals[1] = _pAddr[1];
            _recvVals[2] = _pAddr[2];
            _recvVals[3] = _pAddr[3];

            // BitConverter uses the machine byte order; on a little-endian machine the bytes 78 56
            // 34 12 give 0x12345678.
            return BitConverter.ToUInt32(_recvVals, 0);
        }


        unsafe static public void SetMemU32Val(uint addr, uint val)
        {
            if (!Init())
                return;

            // GetBytes uses the same machine order, so a written value reads back unchanged
            // through GetMemU32Val.
            byte[] vals = BitConverter.GetBytes(val);

            if (_lastAddr != addr)
            {
                _pAddr = _getPhyAddr((IntPtr)addr);
                _lastAddr = addr;
            }

            _pAddr[0] = vals[0];
            _pAddr[1] = vals[1];
            _pAddr[2] = vals[2];
            _pAddr[3] = vals[3];
        }

        unsafe static public void SetMemU32Val(byte* pAddr, byte[] vals, int startIdx = 0, int len = 4)
        {
            if (!Init())
               return ;
            
            // len is an end index, not a count: startIdx 2 with len 4 copies indexes 2 and 3.
            for (int i = startIdx; i < len; ++i)
                pAddr[i] = vals[i];
        }

        unsafe static public void GetMemU32Val(byte* pAddr, byte[] vals, int startIdx = 0, int len = 4)
        {
            if (!Init())
                return ;

            // Follows the same end-index rule as the pointer overload of SetMemU32Val.
            for (int i = startIdx; i < len; ++i)
                vals[i] = pAddr[i];
        }

        unsafe static public byte GetMemU8Val(uint addr)
        {
            if (!Init())
                return 0;

            if (_lastAddr != addr)
            {
                _pAddr = _getPhyAddr((IntPtr)addr);
                _lastAddr = addr;
            }

            // Only the first byte at the pointer is read, so each SMBUSCtrl register read is a
            // single byte-wide access.
            return _pAddr[0];
        }


        unsafe static public void SetMemU8Val(uint addr, byte val)
        {
            if (!Init())
                return ;

            if (_lastAddr != addr)
            {
                _pAddr = _getPhyAddr((IntPtr)addr);
                _lastAddr = addr;
            }

            _pAddr[0] = val;
        }


        /// <summary>
        /// I2C默认延时时间(us）
        /// </summary>
        static public int _dftI2CDlyTime = 10;

        /// <summary>
        /// 基准计数
        /// </summary>
        static double _baseCnt = 0.0;
        /// <summary>
        /// cpu计数
        /// </summary>
        static long _cpuCnt = 0;

        /// <summary>
        /// 延时计数
        /// </summary>
        static long _dlyCnt = 0;
        /// <summary>
        /// 使用微秒延时
        /// </summary>
        /// <param name="us"></param>
        static public void DelayUs(int us = -1)
        {
            // A value of -1 selects _dftI2CDlyTime (10 us unless changed), and 0 returns at once.
            if (us == -1)
                us = WinIOLib._dftI2CDlyTime;

            if (us == 0)
                return;

            // The counter frequency is read once and divided into counts per microsecond. The
            // integer division truncates before the result becomes a double; for example,
            // 10,000,000 counts per second gives 10.
            if (_baseCnt == 0.0)
            {
                long temp = 0;
                QueryPerformanceFrequency(ref temp);
                _baseCnt = (temp / 1000000); //1秒=1000000微秒
            }

            QueryPerformanceCounter(ref _cpuCnt);
            // Spins until the counter passes the target; at 10 counts per microsecond, us = 10
            // waits for 100 counts past the start.
            _dlyCnt = _cpuCnt + (long)(_baseCnt * us);

            do
            {
                QueryPerformanceCounter(ref _cpuCnt);
            } while (_cpuCnt <= _dlyCnt);
        }

        /// <summary>
        /// 使用毫秒延时
        /// </summary>
        /// <param name="ms">毫秒</param>
        static public void DelayMs(int ms)
        {
            // Delegates to ExDelayMs, so window messages are also pumped during DelayMs.
            ExDelayMs(ms);
        }

        static private int GetTickCount()
        {
            unchecked
            {
                return Environment.TickCount & int.MaxValue;
            }
        }

        static public void ExDelayMs(int ms)
        {
            // The target is the masked tick plus ms, and the loop calls Application.DoEvents so
            // window messages are processed while it waits, unlike the blocking DelayUs loop.
            int dw = GetTickCount() + ms;
            while (dw > GetTickCount())
                Application.DoEvents();
        }
    }
}
