/*
 * A statistics window with a switch for timing received data and a label for the last result.
 * MainForm reads the switch from the reader thread and posts ShowRecord to the UI thread.
 */
using System;
using System.Windows.Forms;

namespace COMTool {
    class StaticForm : Form {
        internal CheckBox recordBox = new CheckBox();
        internal Label recordLabel = new Label();

        public StaticForm()
        {
            Text = "Statistic";
            recordBox.Text = "Record receive time";
            recordBox.AutoSize = true;
            recordLabel.AutoSize = true;
            recordLabel.Top = 30;
            Controls.AddRange(new Control[] { recordBox, recordLabel });
        }

        public bool IsRecordRecTime
        {
            get { return recordBox.Checked; }
        }

        public void ShowRecord(long count, TimeSpan time)
        {
            // For example, 120 bytes over 1.5 s show as "120 bytes in 1.500 s".
            recordLabel.Text = "Last receive: " + count + " bytes in " + time.TotalSeconds.ToString("0.000") + " s";
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Hidden, not closed, so the Statistic button can show it again.
            e.Cancel = true;
            Hide();
        }
    }
}
