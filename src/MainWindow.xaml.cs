using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Windows;
using TZONE.RD06_WiFi.Protocols;

namespace WpfApplication1
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Window
    {
        private TcpListener _TcpListener;
        private TcpClient _TcpClient;
        private bool _IsRun = false;


        protected NetworkStream _NetStream;


        public MainWindow()
        {
            InitializeComponent();
        }

        private void btnListener_Click(object sender, RoutedEventArgs e)
        {

            // Guards against a second listener on a repeated click; _IsRun is never set back to
            // false, so the loop runs until the process exits.
            if (_IsRun)
                return;

            // Non-numeric or empty port text throws on the UI thread.
            int port = Convert.ToInt32(txtPort.Text.Trim());
            _TcpListener = new TcpListener(new IPEndPoint(IPAddress.Any, port));
            _TcpListener.Start();                                    //启动监听
            _IsRun = true;
            Print($"Listener ({port}) was started");
 

            new Task(() =>
            {

                while (_IsRun)
                {

                    // A client is accepted when none is held; once it has closed, it is reset
                    // below, so the next connection is accepted.
                    if (_TcpClient == null)
                    {
                        _TcpClient = _TcpListener.AcceptTcpClient();
                        Print("A new connected! remote:" + _TcpClient.Client.RemoteEndPoint.ToString());
                        _NetStream = _TcpClient.GetStream();
                    }

                    // Without this check, the loop calls Read only when bytes are already waiting,
                    // so it never blocks; when nothing is waiting it spins at full CPU until data
                    // arrives.
                    if (_TcpClient.Connected && _NetStream.DataAvailable)
                    {
                        Byte[] buffer = null;

                        if (buffer == null || buffer.Length != _TcpClient.Available)
                        {
                            // Sized to what has arrived so far, so one packet split across TCP
                            // segments may be read, logged and analysed as two separate pieces.
                            buffer = new byte[_TcpClient.Available];
                        }

                        // 确保读取缓冲区中的所有可用数据
                        _NetStream.Read(buffer, 0, buffer.Length);

                        string hex = BitConverter.ToString(buffer, 0, buffer.Length).Replace("-", "");
                        string ascii = System.Text.Encoding.ASCII.GetString(buffer, 0, buffer.Length).Trim('\0');
                        Print($"HEX:{hex} ASCII:{ascii}");

                        Analysis(buffer);
                    }
                    else if (_TcpClient.Client.Poll(0, SelectMode.SelectRead) && _TcpClient.Available == 0)
                    {
                        // Readable with nothing to read: the client has closed.
                        _TcpClient.Close();
                        _TcpClient = null;
                    }

                }

            }).Start();

        }

        private void Print(string msg)
        {
            msg = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ffff") + "： " + msg + "\r";
            // Invoke blocks the listener thread until the UI has appended the line.
            rtbLog.Dispatcher.Invoke(new Action(() => {
                rtbLog.AppendText(msg);
                rtbLog.ScrollToEnd();
            }));
        }


        public void Analysis(Byte[] data)
        {
            string ret = "Analysis error";
            try
            {
                // Bytes 4 and 5 must be "$$" to mark a general data packet. A buffer shorter than
                // 6 bytes throws here, and the catch leaves the result as "Analysis error".
                string ascStart = System.Text.Encoding.ASCII.GetString(data, 4, 2);
                if (ascStart == "$$") // 通用数据包
                {
                    Generic msg = new Generic().Analysis(data);
                    if (msg != null)
                    {
                        ret = "IMEI：" + msg.IMEI + " => Analysis Success";
                        ret += JsonConvert.SerializeObject(msg);

                        List<TZONE.RD06_WiFi.Protocols.TAG> tags = new TZONE.RD06_WiFi.Protocols.TAG().ConvertTag06(msg.TagList);
                        if (tags != null && tags.Count() > 0)
                        {
                            ret += "\r\nTagList:\r\n";
                            for (int i = 0; i < tags.Count; i++)
                            {
                                ret += $"{i + 1}、SN:{tags[i].SN} => {JsonConvert.SerializeObject(tags[i])}\r\n";
                            }
                        }

                    }
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                Print(ret);
            }
        }


    }
}
