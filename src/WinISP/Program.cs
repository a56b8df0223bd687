/*
 * Starts the Windows Forms application after writing four embedded WinIo binaries into the current
 * directory, and deletes them when the application exits. InitWinIO first runs the exit cleanup to
 * clear leftovers, then writes each file and marks it hidden. Errors during writing or deleting
 * are shown in a message box and not rethrown.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace WinISP
{
    static class Program
    {
        /// <summary>
        /// 应用程序的主入口点。
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // The handler is registered before Run, so cleanup happens once the message loop ends.
            Application.ApplicationExit += Application_ApplicationExit;
            InitWinIO();
            Application.Run(new frmISP());
        }
        static void Application_ApplicationExit(object sender, EventArgs e)//应用程序退出
        {
            ExitWinIO();
        }
        static void ExitWinIO()
        {
            // CurrentDirectory depends on where the process was launched, not where the executable
            // lives.
            string strPath = System.Environment.CurrentDirectory;
            string dstPath = strPath + "/WinIo32.dll";
            // Only the 32-bit DLL gates cleanup; if it is absent, Close is skipped and the other
            // three files stay.
            if (File.Exists(dstPath))
            {
                // Closing comes before deletion, because Windows refuses to delete a DLL the
                // process still has loaded.
                VELTERO.WinIOLib.Close();
                deleteFile(dstPath);

                dstPath = strPath + "/WinIo32.sys";
                deleteFile(dstPath);

                dstPath = strPath + "/WinIo64.dll";
                deleteFile(dstPath);

                dstPath = strPath + "/WinIo64.sys";
                deleteFile(dstPath);
            }
        }
        static void deleteFile(string path)
        {
            // A failure is reported and swallowed, so the remaining deletions still run.
            try
            {
                if (File.Exists(path))
                    File.Delete(path);

            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }
        static void SetFileAttrHiden(string path)
        {
            if (File.Exists(path))
            {
                FileInfo fi = new FileInfo(path);
                // Assignment replaces every existing attribute with Hidden alone.
                fi.Attributes = FileAttributes.Hidden;
            }
        }
        static void WriteFile(string path, byte[] binary)
        {
            try
            {
                File.WriteAllBytes(path, binary);
                SetFileAttrHiden(path);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }
        static void InitWinIO()
        {
            // File.WriteAllBytes throws on an existing hidden file, so the old copies are removed
            // first.
            ExitWinIO();

            string strPath = System.Environment.CurrentDirectory;
            string dstPath = strPath + "/WinIo32.dll";
            //释放WinIo.dll
            WriteFile(dstPath, Properties.Resources.WinIo32);

            //释放WinIo.sys
            dstPath = strPath + "/WinIo32.sys";
            WriteFile(dstPath, Properties.Resources.WinIo32S);

            dstPath = strPath + "/WinIo64.dll";
            //释放WinIo.dll
            WriteFile(dstPath, Properties.Resources.WinIo64);

            //释放WinIo.sys
            dstPath = strPath + "/WinIo64.sys";
            WriteFile(dstPath, Properties.Resources.WinIo64S);
        }
        
    }
}
