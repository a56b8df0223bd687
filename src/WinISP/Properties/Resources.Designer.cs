namespace WinISP.Properties
{
    /// <summary>
    /// 强类型资源类: the WinIo driver's files that InitWinIO writes beside the program.
    /// </summary>
    internal class Resources
    {
        private static global::System.Resources.ResourceManager _resourceMan;

        /// <summary>
        /// 此类使用的资源管理器
        /// </summary>
        internal static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (_resourceMan == null)
                    _resourceMan = new global::System.Resources.ResourceManager("WinISP.Properties.Resources", typeof(Resources).Assembly);
                return _resourceMan;
            }
        }

        internal static byte[] WinIo32
        {
            get { return (byte[])ResourceManager.GetObject("WinIo32"); }
        }

        internal static byte[] WinIo32S
        {
            get { return (byte[])ResourceManager.GetObject("WinIo32S"); }
        }

        internal static byte[] WinIo64
        {
            get { return (byte[])ResourceManager.GetObject("WinIo64"); }
        }

        internal static byte[] WinIo64S
        {
            get { return (byte[])ResourceManager.GetObject("WinIo64S"); }
        }
    }
}
