using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WinISP.Tests
{
    /// <summary>
    /// The program as it runs on the stand-in (stubs/winio, loaded with LD_PRELOAD): InitWinIO's
    /// driver files, and the main window, which wires one SimI2CCtrl on two GPIOCtrl into ISPCtrl
    /// and VelteroDebugCmd
    /// </summary>
    static class Board
    {
        /// <summary>
        /// Program is looked up by name, and its static non-public methods are called by
        /// reflection.
        /// </summary>
        private static readonly Type _program = typeof(frmISP).Assembly.GetType("WinISP.Program");

        public static void CallProgram(string method)
        {
            _program.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
        }

        /// <summary>
        /// Writes the driver files as the program does at start, and shows the main window
        /// </summary>
        public static frmISP Open()
        {
            // The driver files are written before the window is built, in the same order as at
            // program start.
            CallProgram("InitWinIO");
            frmISP form = new frmISP();
            form.Show();
            return form;
        }

        public static T Get<T>(Form form, string name) where T : Control
        {
            // Searches child controls too. An unknown name throws instead of returning null.
            return (T)form.Controls.Find(name, true)[0];
        }

        /// <summary>
        /// Clicks a button of the window, and returns its status line
        /// </summary>
        public static string Click(Form form, string button)
        {
            // PerformClick does nothing on a disabled button, so the status line is left
            // unchanged.
            Get<Button>(form, button).PerformClick();
            return Get<Label>(form, "lblStatus").Text;
        }

        /// <summary>
        /// Answers the next save dialog with path, as a user types it and clicks Save
        /// </summary>
        public static void SaveAs(string path)
        {
            // A Windows Forms timer ticks on the UI thread while the modal dialog runs its loop.
            // It polls every 100 ms until the dialog shows, then disposes itself so it answers
            // only one dialog.
            Timer timer = new Timer { Interval = 100 };
            timer.Tick += (sender, e) =>
            {
                Form dialog = Application.OpenForms.OfType<Form>().LastOrDefault(form => form.Modal);
                if (dialog == null)
                    return;
                timer.Dispose();
                // The editable combo box is the file name field.
                dialog.Controls.OfType<ComboBox>().First(box => box.DropDownStyle == ComboBoxStyle.DropDown).Text = path;
                dialog.Controls.OfType<Button>().First(button => button.Text == "Save").PerformClick();
            };
            timer.Start();
        }

        /// <summary>
        /// A firmware file: size random bytes, then 0xFF padding
        /// </summary>
        public static string FirmwareFile(int size, int seed)
        {
            // The last 1000 bytes are 0xFF, so InitBinaryFile's trimming is exercised. The seed
            // names the file, so tests never share one.
            byte[] data = new byte[size + 1000];
            new Random(seed).NextBytes(data);
            for (int i = size; i < data.Length; i++)
                data[i] = 0xFF;
            string path = Path.Combine(Path.GetTempPath(), "winisp-" + seed + ".bin");
            File.WriteAllBytes(path, data);
            return path;
        }

        /// <summary>
        /// Chooses the file, connects and erases its range, and programs it when asked
        /// </summary>
        public static void Prepare(Form form, string file, bool isProgram)
        {
            Get<TextBox>(form, "txtFile").Text = file;
            Click(form, "btnConnect");
            Assert.Equal("Erase flash procedure is Done.", Click(form, "btnErase"));
            if (isProgram)
                Assert.Equal("Update firmware procedure is done.", Click(form, "btnProgram"));
        }
    }
}
