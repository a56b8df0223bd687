/*
 * Declares the shared types of the VELTERO namespace: a progress callback, a two-state signal
 * level, interfaces for software-driven I2C and GPIO pin control, a flash brand enum and an ISP
 * configuration struct.
 */
namespace VELTERO
{
    public delegate void delReportProgress( int total, int done, string msg );

    public enum Levels
    {
        Low = 0,
        /// <summary>
        /// High takes the implicit value 1, so a level casts directly to a 0 or 1 bit.
        /// </summary>
        High,
    }

    public interface ISimI2CCtrl
    {
        bool I2C_Start();
        void I2C_Stop();
        byte I2C_RecvByte( bool IsAck );
        bool I2C_SendByte(byte data);
        bool WriteData(byte slvAddr, byte[] arr);
        byte ReadData(byte slvAddr, byte[] arr);

        bool WriteData(byte[] data);
        
        /// <summary>
        /// Callers may omit wrCmds, which then defaults to null.
        /// </summary>
        bool ReadData(byte[] data, byte[] wrCmds = null);

        Levels SDA { get; set; }
        Levels SCL { get; set; }
    }
    internal enum MBrandNameType
    {
        SFB_PMC   = 0,
        SFB_MXIC  = 1,
        SFB_EON   = 2,
        SFB_Winbond = 3,
        SFB_GD = 4,
        /// <summary>
        /// SFB_Max equals the count of the five brand values above it.
        /// </summary>
        SFB_Max   = 5,
    }

    internal struct MhwISPConfig
    {
        public byte BrandName;
        public byte DeviceIndex;
        public byte DeviceClass;
        public byte ProgramClass;
    }

    public interface IGPIOCtrl
    {
        void SetGPO( Levels lvl );
        Levels GetGPI();
        bool IsGPI();
        bool IsGPO();
        void ToGPI();
        void ToGPO();

        Levels Level { get; set; }
    }
}
