/*
 * Describes SPI flash parts as fixed records: the read-ID command, the manufacturer, device-type
 * and device bytes, a brand index, a name, the capacity in bytes and how many busy polls each slow
 * command gets. The parameterless entry holds zero IDs and zero size.
 */
using System;

namespace VELTERO
{
    /// <summary>
    /// 命令等待次数: how many status reads, 1 ms apart, ISP_IsBusy allows each command
    /// </summary>
    public class FLASH_CmdTakeTime
    {
        public FLASH_CmdTakeTime(int writeStatusRegiser, int blockErase, int program)
        {
            WriteStatusRegiser = writeStatusRegiser;
            BlockErase = blockErase;
            Program = program;
        }

        /// <summary>
        /// Counts are set only by the constructor and cannot change afterwards.
        /// </summary>
        public int WriteStatusRegiser { get; private set; }
        public int BlockErase { get; private set; }
        public int Program { get; private set; }
    }

    /// <summary>
    /// Flash型号: one entry of ISPCtrl's table of the SPI flashes it knows
    /// </summary>
    public class FLASHTYPE
    {
        /// <summary>
        /// 没有找到Flash
        /// </summary>
        public FLASHTYPE()
            : this(0, 0, 0, 0, 0, 0, string.Empty)
        {
        }

        /// <summary>
        /// Shorter form for parts without a device-type byte; it forwards 0 as DeviceType.
        /// </summary>
        public FLASHTYPE(byte command, byte manufatureID, byte deviceID, byte brandIndex, UInt16 sectors, string name, FLASH_CmdTakeTime takeTime = null)
            : this(command, manufatureID, 0, deviceID, brandIndex, sectors, name, takeTime)
        {
        }

        public FLASHTYPE(byte command, byte manufatureID, byte deviceType, byte deviceID, byte brandIndex, UInt16 sectors, string name, FLASH_CmdTakeTime takeTime = null)
        {
            Command = command;
            ManufatureID = manufatureID;
            DeviceType = deviceType;
            DeviceID = deviceID;
            BrandIndex = brandIndex;
            // Capacity counts 4096-byte sectors, so 512 sectors give 2,097,152 bytes.
            DeviceSize = (uint)sectors * 4096;
            Name = name;
            // Without explicit timing, a part allows 10 polls for a status-register write, 2000
            // for block erase and 40 for program.
            TakeTime = takeTime ?? new FLASH_CmdTakeTime(10, 2000, 40);
        }

        /// <summary>
        /// 读ID命令
        /// </summary>
        public byte Command { get; private set; }
        public byte ManufatureID { get; private set; }
        public byte DeviceType { get; private set; }
        public byte DeviceID { get; private set; }
        public byte BrandIndex { get; private set; }

        /// <summary>
        /// 容量(字节)
        /// </summary>
        public uint DeviceSize { get; private set; }
        public string Name { get; private set; }
        public FLASH_CmdTakeTime TakeTime { get; private set; }
    }
}
