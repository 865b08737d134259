/*
 * Builds a serial terminal window. The top row picks the port, baud rate and handshake, and opens
 * or closes MyPort. The bottom row sends typed text and shows byte counts, and the text box
 * between them shows what arrives. Opening gives MyPort a new SerialPort, and the receive
 * callbacks decode bytes and post text, counts and timing to the UI thread. The RTS check box and
 * the port's RtsEnable follow each other, except when the handshake drives RTS.
 */
using System;
using System.Drawing;
using System.IO.Ports;
using System.Text;
using System.Windows.Forms;

namespace COMTool {
    class MainForm : Form {
        public bool isReceive;
        internal MyPort port = new MyPort();
        internal ComboBox portBox = new ComboBox(), baudBox = new ComboBox(), handshakeBox = new ComboBox();
        internal Button openButton = new Button(), sendButton = new Button(), resetButton = new Button(), staticButton = new Button();
        internal CheckBox rtsBox = new CheckBox();
        internal TextBox receiveBox = new TextBox(), sendBox = new TextBox();
        internal Label countLabel = new Label();
        /// <summary>
        /// These are written on the reader thread. FinishRec reports the span from StartRec to the
        /// latest chunk, not to the moment FinishRec is called.
        /// </summary>
        DateTime recStart, recLast;
        /// <summary>
        /// One decoder serves the form's whole life, because the partial character it carries must
        /// meet the rest of its bytes in a later call.
        /// </summary>
        Decoder decoder = Encoding.Default.GetDecoder();

        public MainForm()
        {
            Text = "COMTool";
            ClientSize = new Size(680, 360);
            portBox.Items.AddRange(SerialPort.GetPortNames());
            baudBox.Items.AddRange(new object[] { "9600", "19200", "38400", "57600", "115200" });
            baudBox.Text = "9600";
            handshakeBox.DropDownStyle = ComboBoxStyle.DropDownList;
            handshakeBox.Items.AddRange(Enum.GetNames(typeof(Handshake)));
            // Index 0 is Handshake.None, the enum's lowest value. DropDownList keeps Text to one
            // of the enum names, which Enum.Parse in OpenClick relies on.
            handshakeBox.SelectedIndex = 0;
            openButton.Text = "Open";
            rtsBox.Text = "RTS";
            staticButton.Text = "Statistic";
            sendButton.Text = "Send";
            resetButton.Text = "Reset";
            sendBox.Width = 240;
            countLabel.AutoSize = true;
            receiveBox.Multiline = true;
            receiveBox.ReadOnly = true;
            receiveBox.ScrollBars = ScrollBars.Vertical;
            receiveBox.Dock = DockStyle.Fill;

            FlowLayoutPanel top = new FlowLayoutPanel(), bottom = new FlowLayoutPanel();
            top.Dock = DockStyle.Top;
            bottom.Dock = DockStyle.Bottom;
            top.AutoSize = bottom.AutoSize = true;
            top.Controls.AddRange(new Control[] { portBox, baudBox, handshakeBox, openButton, rtsBox, staticButton });
            bottom.Controls.AddRange(new Control[] { sendBox, sendButton, resetButton, countLabel });
            // receiveBox goes in first so docking lays it out after the Top and Bottom panels, and
            // it fills only the space left between them.
            Controls.AddRange(new Control[] { receiveBox, top, bottom });

            openButton.Click += OpenClick;
            sendButton.Click += SendClick;
            rtsBox.CheckedChanged += RtsChanged;
            resetButton.Click += delegate { port.ResetTxRxCount(); ShowCount(); };
            staticButton.Click += delegate { Program.staticForm.Show(); };
            ShowCount();
        }

        void OpenClick(object sender, EventArgs e)
        {
            // The open state comes from the port itself, not from the button text, so a failed
            // open leaves the next click trying to open again.
            if (port.WorkSP != null && port.WorkSP.IsOpen) {
                port.ClosePort();
                openButton.Text = "Open";
                return;
            }
            // ClosePort disposes the old port, so each open takes a new one.
            port.WorkSP = new SerialPort(portBox.Text, int.Parse(baudBox.Text));
            port.WorkSP.Handshake = (Handshake)Enum.Parse(typeof(Handshake), handshakeBox.Text);
            if (port.OpenPort())
                openButton.Text = "Close";
        }

        void SendClick(object sender, EventArgs e)
        {
            try {
                byte[] data = Encoding.Default.GetBytes(sendBox.Text);
                // Before any open, WorkSP is null and the exception goes to the message box. iTx
                // grows only after Write returns.
                port.WorkSP.Write(data, 0, data.Length);
                port.iTx += data.Length;
                ShowCount();
            }
            catch (Exception ex) {
                MessageBox.Show(ex.Message);
            }
        }

        void RtsChanged(object sender, EventArgs e)
        {
            // With an RTS handshake the driver owns the line.
            if (port.WorkSP != null && port.WorkSP.Handshake != Handshake.RequestToSend && port.WorkSP.Handshake != Handshake.RequestToSendXOnXOff)
                port.WorkSP.RtsEnable = rtsBox.Checked;
        }

        void ShowCount()
        {
            countLabel.Text = "Rx: " + port.iRx + "  Tx: " + port.iTx;
        }

        public void SetRTSEnable(bool enable)
        {
            // Checked raises CheckedChanged only on a real change, which runs RtsChanged and so
            // applies the state to the port as well.
            rtsBox.Checked = enable;
        }

        // StartRec, ShowReceiveData and FinishRec run on MyPort's reader thread.
        public void StartRec()
        {
            recStart = DateTime.Now;
        }

        public void ShowReceiveData(byte[] data, int n)
        {
            recLast = DateTime.Now;
            // The decoder keeps the first bytes of a character until the rest come in a later chunk.
            char[] text = new char[decoder.GetCharCount(data, 0, n)];
            decoder.GetChars(data, 0, n, text, 0);
            BeginInvoke((MethodInvoker)delegate {
                receiveBox.AppendText(new string(text));
                ShowCount();
            });
        }

        public void FinishRec()
        {
            if (Program.staticForm.IsRecordRecTime) {
                // Both values are taken here on the reader thread, so the posted delegate shows
                // them even if receiving moves on before it runs.
                long count = port.RecStatistic;
                TimeSpan time = recLast - recStart;
                BeginInvoke((MethodInvoker)delegate { Program.staticForm.ShowRecord(count, time); });
            }
        }
    }
}
