/*
 * Drives an I2C bus in software by toggling two GPIO lines, one for data and one for clock. Every
 * level change made through the SDA and SCL properties is followed by a microsecond delay, and
 * these delays set the bus timing. I2C_Start, I2C_SendByte, I2C_RecvByte and I2C_Stop form the
 * bit-level layer. The WriteData and ReadData overloads combine them into whole transactions,
 * trying the start and address byte a few times before sending or reading the payload. SDA is
 * switched to input while the slave drives it and back to output afterwards, so calls must follow
 * the order start, bytes, stop.
 */
namespace VELTERO
{
    public class SimI2CCtrl : ISimI2CCtrl
    {

        /// <summary>
        /// Number of start-plus-address attempts each transaction makes; the post-decrement loops
        /// below run with idx at 3, 2 and 1, so there are three tries.
        /// </summary>
        private const int I2C_ACCESS_DUMMY_TIME = 3; //起始信号需要重复3次以上

        IGPIOCtrl _gpioSDA;
        IGPIOCtrl _gpioSCL;

        bool _canI2CDelay = true;

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="gpioSDA"></param>
        /// <param name="gpioSCL"></param>
        public SimI2CCtrl(IGPIOCtrl gpioSDA, IGPIOCtrl gpioSCL)
        {
            this._gpioSDA = gpioSDA;
            this._gpioSCL = gpioSCL;
        }

        /// <summary>
        /// 延时
        /// </summary>
        void I2C_Delay()
        {
            WinIOLib.DelayUs();
        }

        /// <summary>
        /// 操作数据线电平
        /// </summary>
        public Levels SDA
        {
            set
            {
                // Each write waits one delay after changing the pin, so assigning the same level
                // twice in a row adds extra hold time.
                _gpioSDA.Level = value;
                I2C_Delay();
            }

            get
            {
                // Returns the level reported by the GPIO object; the bit routines read the slave's
                // data and acknowledge bits through this getter.
                return _gpioSDA.Level;
            }
        }

        /// <summary>
        /// 操作时钟线电平
        /// </summary>
        public Levels SCL
        {
            set
            {
                _gpioSCL.Level = value;
                I2C_Delay();
            }
            get
            {
                return _gpioSCL.Level;
            }
        }

        /// <summary>
        /// 发送起始信号
        /// </summary>
        /// <returns></returns>
        public bool I2C_Start()
        {
            // Both lines go high first; if either still reads low afterwards, false is returned
            // and no start condition is generated.
            SDA = Levels.High;
            SCL = Levels.High;
            if (SCL == Levels.Low || SDA == Levels.Low)
                return false;

            // SDA falls while SCL is high, which is the start condition; SCL then goes low so the
            // first data bit can be placed.
            SDA = Levels.Low;
            SCL = Levels.Low;
            return true;
        }

        /// <summary>
        /// 发送停止或应答信号
        /// </summary>
        public void I2C_Stop()
        {
            const int testCnt = 10;
            int i = 0;
            I2C_Delay();

            // With SCL low after the last byte, SDA is brought low so that it can later rise while
            // SCL is high.
            SDA = Levels.High;
            SDA = Levels.Low;
            SCL = Levels.High;

            // Allows a slave to hold SCL low for up to eleven delays (i exceeds 10 on the eleventh
            // pass), then carries on whatever SCL reads.
            while (SCL == Levels.Low)
            {
                I2C_Delay();
                i++;
                if (i > testCnt)
                    break;
            }

            // SDA rising while SCL is high is the stop condition.
            SDA = Levels.High;

        }

        /// <summary>
        /// 读一个字节
        /// </summary>
        /// <param name="IsAck">是否要写应答</param>
        /// <returns></returns>
        public byte I2C_RecvByte(bool IsAck)
        {
            byte value = 0;

            // Bits arrive most significant first: the mask walks 0x80, 0x40 … 0x01, and the loop
            // ends when the shift makes it 0. If SDA reads high only on the first and last clocks,
            // value becomes 0x81.
            byte mask = 0x80;
            // SDA is released as an input so the slave can drive it during the eight clocks.
            _gpioSDA.ToGPI();
            while (mask > 0)
            {
                SCL = Levels.High;
                // Sampled while SCL is high, when the slave's bit is stable.
                if (SDA == Levels.High)
                {
                    value = (byte)(value | mask);
                }
                SCL = Levels.Low;
                I2C_Delay();
                mask >>= 1;
            }
            // Back to output to drive the acknowledge bit: low is ACK and asks for more, high is
            // NACK and marks the last byte read. Each level is written twice, which doubles the
            // settle delay.
            _gpioSDA.ToGPO();
            if (IsAck == true)
            {
                SDA = Levels.Low;
                SDA = Levels.Low;
            }
            else
            {
                SDA = Levels.High;
                SDA = Levels.High;
            }
            // One clock pulse transfers the acknowledge bit to the slave.
            SCL = Levels.High;
            SCL = Levels.Low;
            return value;
        }

        /// <summary>
        /// 写一个字节
        /// 接收从设备返回的信号
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public bool I2C_SendByte(byte data)
        {
            bool ret;
            byte mask = 0x80;

            // Sends the most significant bit first; for 0xB2 the SDA levels are 1,0,1,1,0,0,1,0.
            // Each bit is set while SCL is low and held for two extra delays while SCL is high.
            while (mask > 0)
            {
                if ((data & mask) > 0)
                    SDA = Levels.High;
                else
                    SDA = Levels.Low;

                SCL = Levels.High;

                for (int i = 0; i < 2; i++)
                    I2C_Delay();

                SCL = Levels.Low;
                mask >>= 1;
            }

            // After the eighth bit SDA is released so the slave can answer during the ninth clock.
            _gpioSDA.ToGPI();

            SCL = Levels.High;
            // The slave pulls SDA low to acknowledge, so low gives true and high gives false.
            if (SDA == Levels.Low)
                ret = true;
            else
                ret = false;

            SCL = Levels.Low;
            // SDA is driven again so the next start, byte or stop can control it.
            _gpioSDA.ToGPO();
            return ret;
        }

        /// <summary>
        /// 写数据
        /// </summary>
        /// <param name="slvAddr"></param>
        /// <param name="arr"></param>
        /// <returns></returns>
        public bool WriteData(byte slvAddr, byte[] arr)
        {
            byte idx = SimI2CCtrl.I2C_ACCESS_DUMMY_TIME;
            bool ret = false;

            // A try whose address byte is not acknowledged ends with a stop before the next start;
            // a try where I2C_Start finds a line low uses up the attempt without one.
            while (idx-- > 0)
            {
                if (I2C_Start())
                {
                    ret = I2C_SendByte(slvAddr);
                    if (ret)
                        break;
                    else
                        I2C_Stop();
                }
            }

            // False is returned only when the address byte was never acknowledged; the result of
            // each payload byte is not checked, and an empty arr yields just the address and a
            // stop.
            if (!ret)
                return false;

            foreach (byte val in arr)
                I2C_SendByte(val);

            I2C_Stop();

            return true;
        }

        /// <summary>
        /// 读数据
        /// </summary>
        /// <param name="slvAddr"></param>
        /// <param name="arr"></param>
        /// <returns></returns>
        public byte ReadData(byte slvAddr, byte[] arr)
        {
            byte idx = SimI2CCtrl.I2C_ACCESS_DUMMY_TIME;
            bool ret = false;
            byte recv;

            while (idx-- > 0)
            {
                if (I2C_Start())
                {
                    ret = I2C_SendByte(slvAddr);
                    if (ret)
                        break;
                    else
                        I2C_Stop();
                }
            }

            // The bytes in arr follow the write address with no stop, so the next I2C_Start acts
            // as a repeated start.
            foreach (byte val in arr)
                I2C_SendByte(val);

            idx = SimI2CCtrl.I2C_ACCESS_DUMMY_TIME;
            while (idx-- > 0)
            {
                if (I2C_Start())
                {
                    // Adding one sets the address's low bit, so 0xB2 becomes 0xB3 for the read
                    // phase; this relies on the write address having that bit clear.
                    ret = I2C_SendByte((byte)(slvAddr + 1));
                    if (ret)
                        break;
                    else
                        I2C_Stop();
                }
            }

            // Exactly one byte is read, and it is NACKed to end the slave's transmission before
            // the stop.
            recv = I2C_RecvByte(false);
            I2C_Stop();

            return recv;
        }

        /// <summary>
        /// 发送数据写
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public bool WriteData(byte[] data)
        {
            byte idx = SimI2CCtrl.I2C_ACCESS_DUMMY_TIME;
            bool ret = false;

            while (idx-- > 0)
            {
                if (I2C_Start())
                {
                    // data[0] is sent as the address byte, so data must hold at least one element
                    // or the indexing throws; the remaining bytes follow as payload.
                    ret = I2C_SendByte(data[0]);
                    if (ret)
                        break;
                    else
                        I2C_Stop();
                }
            }

            if (!ret)
                return false;

            for (int i = 1; i < data.Length; i++)
                I2C_SendByte(data[i]);

            I2C_Stop();

            return true;
        }

        /// <summary>
        /// 发送数据读
        /// </summary>
        /// <param name="data"></param>
        /// <param name="wrCmds"></param>
        /// <returns></returns>
        public bool ReadData(byte[] data, byte[] wrCmds = null)
        {
            byte idx = SimI2CCtrl.I2C_ACCESS_DUMMY_TIME;
            bool ret = false;

            while (idx-- > 0)
            {
                if (I2C_Start())
                {
                    // With no wrCmds, reading begins right after the start condition and no
                    // address byte is sent; otherwise only wrCmds[0] is sent, as the address.
                    if (wrCmds == null)
                    {
                        ret = true;
                        break;
                    }

                    ret = I2C_SendByte(wrCmds[0]);
                    if (ret)
                        break;
                    else
                        I2C_Stop();
                }

            }

            if (!ret)
                return false;

            // Every byte but the last is acknowledged so the slave keeps sending, and the last
            // gets a NACK. data needs at least one element, because data[data.Length - 1] is
            // written even when this loop runs zero times.
            for (int i = 0; i < (data.Length - 1); i++)
                data[i] = I2C_RecvByte(true);

            data[data.Length - 1] = I2C_RecvByte(false);
            I2C_Stop();

            return true;
        }
    }
}
