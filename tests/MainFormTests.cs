/*
 * Drives MainForm through its controls against a paired serial device, reading and writing the
 * device's end through a FileStream. Each test builds fresh forms and a fresh Program.staticForm,
 * and Dispose closes the port so the next test can open it. Incoming data arrives through
 * BeginInvoke, so every check on received text or counts goes through WaitFor.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace COMTool {
    // Run under stubs/serial.sh: the program's end is COM_PORT, the device's end COM_DEVICE.
    public class MainFormTests : IDisposable {
        /// <summary>
        /// A buffer size of 1 keeps writes from waiting in the stream, so the bytes reach the
        /// program as each write is flushed.
        /// </summary>
        readonly FileStream device = new FileStream(Environment.GetEnvironmentVariable("COM_DEVICE"), FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1);
        readonly MainForm form;

        public MainFormTests()
        {
            Program.staticForm = new StaticForm();
            form = Program.mainForm = new MainForm();
            form.Show();
            form.portBox.Text = Environment.GetEnvironmentVariable("COM_PORT");
        }

        public void Dispose()
        {
            form.port.ClosePort();
            form.Dispose();
            device.Dispose();
        }

        void Open()
        {
            form.openButton.PerformClick();
            Assert.Equal("Close", form.openButton.Text);
        }

        void DeviceSends(string text)
        {
            byte[] data = Encoding.Default.GetBytes(text);
            device.Write(data, 0, data.Length);
            device.Flush();
        }

        static void WaitFor(Func<bool> done)
        {
            DateTime end = DateTime.Now.AddSeconds(10);
            while (!done() && DateTime.Now < end) {
                // DoEvents runs the delegates the reader thread posted to this thread, which owns
                // the form. Without it the text box and label never change.
                Application.DoEvents();
                Thread.Sleep(20);
            }
            // Checks once more after the wait, so a timeout fails the test instead of passing
            // silently.
            Assert.True(done());
        }

        [Fact]
        public void ReceivesChunksAndResetClearsCounts()
        {
            Open();
            DeviceSends("one");
            WaitFor(() => form.receiveBox.Text == "one");
            // The two bytes of "é" come in two chunks.
            byte[] split = Encoding.Default.GetBytes("é");
            device.WriteByte(split[0]);
            device.Flush();
            // The lead byte counts at once, so 3 plus 1 gives Rx 4, while the text box still shows
            // only "one".
            WaitFor(() => form.countLabel.Text == "Rx: 4  Tx: 0");
            device.WriteByte(split[1]);
            device.Flush();
            WaitFor(() => form.receiveBox.Text == "oneé" && form.countLabel.Text == "Rx: 5  Tx: 0");
            form.resetButton.PerformClick();
            Assert.Equal("Rx: 0  Tx: 0", form.countLabel.Text);
        }

        [Fact]
        public void SendsToDevice()
        {
            Open();
            form.sendBox.Text = "hello";
            form.sendButton.PerformClick();
            byte[] got = new byte[5];
            // Read runs on a task, so a byte that never comes fails the test after five seconds
            // instead of hanging it.
            Task<int> read = Task.Run(() => device.Read(got, 0, got.Length));
            Assert.True(read.Wait(5000));
            Assert.Equal("hello", Encoding.Default.GetString(got, 0, read.Result));
            Assert.Equal("Rx: 0  Tx: 5", form.countLabel.Text);
        }

        [Fact]
        public void RtsFollowsHandshakeAndGoesOffAtClose()
        {
            Open();
            // Opening with the default None handshake leaves both the box and the line on.
            Assert.True(form.rtsBox.Checked && form.port.WorkSP.RtsEnable);
            form.rtsBox.Checked = false;
            Assert.False(form.port.WorkSP.RtsEnable);
            form.rtsBox.Checked = true;
            form.openButton.PerformClick();
            Assert.False(form.rtsBox.Checked || form.port.WorkSP.RtsEnable);

            form.handshakeBox.SelectedItem = "RequestToSend";
            Open();
            // With an RTS handshake the box stays off after the open, and checking it next leaves
            // RtsEnable false.
            Assert.False(form.rtsBox.Checked);
            form.rtsBox.Checked = true;
            Assert.False(form.port.WorkSP.RtsEnable);
        }

        [Fact]
        public void RecordsEachBurstOnlyWhenRecording()
        {
            Program.staticForm.recordBox.Checked = true;
            Open();
            DeviceSends("abc");
            WaitFor(() => Program.staticForm.recordLabel.Text.Contains(" 3 bytes"));
            DeviceSends("hello");
            WaitFor(() => Program.staticForm.recordLabel.Text.Contains(" 5 bytes"));

            Program.staticForm.recordBox.Checked = false;
            DeviceSends("xy");
            WaitFor(() => form.receiveBox.Text.EndsWith("xy"));
            // With recording off, RecStatistic stays 0 for this data.
            Assert.Equal(0, form.port.RecStatistic);
        }

        [Fact]
        public void ReceivesAfterCloseAndOpenAtOnce()
        {
            Open();
            DeviceSends("first");
            WaitFor(() => form.receiveBox.Text == "first");
            form.openButton.PerformClick();
            Open();
            // Past the 2000 ms read timeout, so a read left pending from before the close has ended.
            Thread.Sleep(2500);
            DeviceSends("again");
            WaitFor(() => form.receiveBox.Text == "firstagain");
        }
    }
}
