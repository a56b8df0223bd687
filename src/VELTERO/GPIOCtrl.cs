namespace VELTERO
{
    /// <summary>
    /// GPIO控制: one chipset pin, a 32-bit register in physical memory
    /// (bit 16 the pin's level, bit 22 the output value, bit 23 the output enable)
    /// </summary>
    public class GPIOCtrl : IGPIOCtrl
    {
        private const uint _BIT_LEVEL = 1u << 16;
        private const uint _BIT_OUTVAL = 1u << 22;
        private const uint _BIT_OUTEN = 1u << 23;

        private uint _regAddr;

        public GPIOCtrl(uint regAddr)
        {
            _regAddr = regAddr;
        }

        private uint Reg
        {
            get { return WinIOLib.GetMemU32Val(_regAddr); }
            set { WinIOLib.SetMemU32Val(_regAddr, value); }
        }

        /// <summary>
        /// 输出电平, and let the pin drive
        /// </summary>
        public void SetGPO(Levels lvl)
        {
            if (lvl == Levels.High)
                Reg = Reg | _BIT_OUTVAL | _BIT_OUTEN;
            else
                Reg = (Reg & ~_BIT_OUTVAL) | _BIT_OUTEN;
        }

        public Levels GetGPI()
        {
            return (Reg & _BIT_LEVEL) != 0 ? Levels.High : Levels.Low;
        }

        public bool IsGPI()
        {
            return !IsGPO();
        }

        public bool IsGPO()
        {
            return (Reg & _BIT_OUTEN) != 0;
        }

        public void ToGPI()
        {
            Reg = Reg & ~_BIT_OUTEN;
        }

        public void ToGPO()
        {
            Reg = Reg | _BIT_OUTEN;
        }

        public Levels Level
        {
            get { return GetGPI(); }
            set { SetGPO(value); }
        }
    }
}
