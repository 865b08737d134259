using System;
using System.IO.Ports;
using System.Threading;
using System.Windows.Forms;

namespace COMTool {
    /// <summary>
    /// Wraps one SerialPort: OpenPort sets its buffers and timeout, opens it and starts a
    /// background reader that passes each chunk of received bytes to the main form and counts them;
    /// ClosePort stops the reader before closing the port.
    /// </summary>
    class MyPort {
        private bool pthreadrun = true;
        /// <summary>
        /// True while a receive burst is in progress, so StartRec and FinishRec on the main form
        /// run once per burst rather than once per read.
        /// </summary>
        private bool nowIsReceive = false;

        #region Property
        /// <summary>
        /// Backed by a static field, so the value is shared by every MyPort instance.
        /// </summary>
        public bool AutoReopen
        {
            get { return autoReopen; }
            set { autoReopen = value; }
        }

        public long SendStatistic
        {
            get { return sendStatistic; }
            set { sendStatistic = value; }
        }

        public long SendFileSize
        {
            get { return fileSize; }
            set { fileSize = value; }
        }

        public long SentCount
        {
            get { return sentCount; }
            set { sentCount = value; }
        }

        public SerialPort WorkSP
        {
            get { return workSP; }
            set { workSP = value; }
        }

        /// <summary>
        /// Reset to 0 when each burst starts, and increased only while the stats form has
        /// IsRecordRecTime set, so it holds the byte count of the current burst.
        /// </summary>
        public long RecStatistic
        {
            get { return recStatistic; }
            set { recStatistic = value; }
        }
        #endregion


        #region private method
        /// <summary>
        /// 开启线程
        /// </summary>
        private void StartThread()
        {
            try {
                // A new reader is created only if none exists or the previous one has stopped, so
                // repeated calls never run two readers on one port.
                if (workThread == null || (workThread != null && workThread.ThreadState == ThreadState.Stopped)) {
                    pthreadrun = true;
                    workThread = new Thread(ReadData);	//构造线程
                    // As a background thread it does not keep the process alive when the forms
                    // close.
                    workThread.IsBackground = true;
                    workThread.Start();	//开始线程
                }
            }
            catch {
            }
        }

        /// <summary>
        /// 停止线程
        /// </summary>
        private void StopThread()
        {
            try {
                // The reader sees this flag only between reads, and a read can block up to
                // 2000 ms, so wait for it to end; StartThread can then start a new one.
                pthreadrun = false;
                if (workThread != null)
                    workThread.Join();
                // Cleared so the first bytes after a restart begin a new burst.
                nowIsReceive = false;
            }
            catch { }
        }

        /// <summary>
        /// 读数据
        /// </summary>
        private void ReadData()
        {
            try {
                // Sized from ReadBufferSize, which OpenPort sets to 10240 before starting this
                // thread.
                byte[] readBuffer = new byte[workSP.ReadBufferSize];
                while (pthreadrun && workSP.IsOpen) {
                    try {
                        int n;
                        // Read returns as soon as any bytes are available; e.g. if 37 bytes
                        // arrive, n is 37 and redata holds exactly those 37, so the form gets its
                        // own array of the right length.
                        if ((n = workSP.Read(readBuffer, 0, readBuffer.Length)) > 0) {
                            byte[] redata = new byte[n];
                            Array.Copy(readBuffer, redata, n);
                            Program.mainForm.isReceive = true;
                            if (!nowIsReceive) {
                                Program.mainForm.StartRec();
                                nowIsReceive = true;
                                RecStatistic = 0;
                            }
                            // Counts every received byte, whatever the recording setting.
                            iRx += n;
                            Program.mainForm.ShowReceiveData(redata, n);
                            if (Program.staticForm.IsRecordRecTime) {
                                RecStatistic += n;
                            }
                        }
                    }
                    catch (TimeoutException) {
                        Program.mainForm.isReceive = false;
                        if (nowIsReceive) {
                            nowIsReceive = false;
                            Program.mainForm.FinishRec();
                        }
                        Thread.Sleep(50);
                    }
                    catch {
                        Program.mainForm.isReceive = false;
                        Thread.Sleep(50);
                    }
                    finally {
                        // Runs after every read, so after a timeout the thread pauses 60 ms in
                        // total.
                        Thread.Sleep(10);       //做短暂的延时，防止强占资源
                    }
                }
            }
            catch {
            }
        }
        #endregion
        #region public method
        /// <summary>
        /// 设置缓冲区大小并打开串口
        /// </summary>
        /// <returns></returns>
        public bool OpenPort()
        {
            try {
                // This timeout is also the length of silence that ends a receive burst.
                workSP.ReadTimeout = 2000;
                workSP.ReadBufferSize = 10240;
                workSP.WriteBufferSize = 5120;

                //由于在COMTool的界面设计中，比较特别的是RTS参与了输入框的状态设定
                //但是，如果handshake设定为RTS相关时（Request xor RequestXonXoff），会触发串口驱动的RTS状态变化
                //特别在win7下，先设定了RTS的状态Button，再设定handshake，会导致RTS的状态被驱动改变
                //因此做相应的判断，如果是RTS相关的，那么先重新设定COMTool的RTS状态（设定为关闭）
                if (workSP.Handshake == Handshake.RequestToSend || workSP.Handshake == Handshake.RequestToSendXOnXOff) {
                    Program.mainForm.SetRTSEnable(false);
                }
                else {
                    Program.mainForm.SetRTSEnable(true);
                }

                //开启串口，启动接收线程
                workSP.Open();
                // Runs only after Open succeeds; if Open throws, no reader starts, the error is
                // shown and false is returned.
                StartThread();
                return true;
            }
            catch (Exception ex) {
                MessageBox.Show(ex.Message);
                return false;
            }
        }

        public void ClosePort()
        {
            try {
                //按照MSDN上的说明 恰当地关闭串口 
                //关闭串口之前 应先关闭串口的RTS DTR 这样做是为了保证可以在关闭串口时恢复其默认状态 
                Program.mainForm.SetRTSEnable(false);
                StopThread();
                // Close and Dispose are skipped when the port was never opened.
                if (workSP != null && workSP.IsOpen) {
                    workSP.Close();
                    if (workSP != null)
                        workSP.Dispose();
                }
            }
            catch {
            }
        }
        public void ResetTxRxCount()
        {
            // Clears both counters; only iRx is updated in this class.
            iTx = 0;
            iRx = 0;
        }
        #endregion

        static bool autoReopen;
        long sendStatistic;
        long fileSize;
        long sentCount;
        SerialPort workSP;
        public long iTx = 0, iRx = 0;
        long recStatistic;
        Thread workThread;
    };
}
