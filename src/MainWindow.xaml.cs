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

            int port;
            try
            {
                // Port text that is not a number from 0 to 65535, or a port in use, is logged.
                port = Convert.ToInt32(txtPort.Text.Trim());
                _TcpListener = new TcpListener(new IPEndPoint(IPAddress.Any, port));
                _TcpListener.Start();                                    //启动监听
            }
            catch (Exception ex) when (ex is FormatException || ex is OverflowException || ex is ArgumentOutOfRangeException || ex is SocketException)
            {
                Print(ex.Message);
                return;
            }
            _IsRun = true;
            Print($"Listener ({port}) was started");
 

            new Task(() =>
            {

                while (_IsRun)
                {

                    try
                    {
                        // A client is accepted when none is held; once it has closed, it is reset
                        // below, so the next connection is accepted.
                        if (_TcpClient == null)
                        {
                            _TcpClient = _TcpListener.AcceptTcpClient();
                            Print("A new connected! remote:" + _TcpClient.Client.RemoteEndPoint.ToString());
                            _NetStream = _TcpClient.GetStream();
                        }

                        // With this check, the loop calls Read only when bytes are already waiting,
                        // so it never blocks; when nothing is waiting it spins at full CPU until data
                        // arrives.
                        if (_TcpClient.Connected && _NetStream.DataAvailable)
                        {
                            // Sized to what has arrived so far; the rest of a packet split across
                            // TCP segments is read below.
                            Byte[] buffer = new byte[_TcpClient.Available];

                            // 确保读取缓冲区中的所有可用数据
                            int count = _NetStream.Read(buffer, 0, buffer.Length);

                            // A packet's length (bytes 2 and 3) counts all but its first 4 and last 2
                            // bytes: a packet cut short is read to its end, or until the client closes.
                            if (count >= 4 && buffer[0] == 'T' && buffer[1] == 'Z' && (buffer[2] << 8 | buffer[3]) + 6 > count)
                            {
                                Array.Resize(ref buffer, (buffer[2] << 8 | buffer[3]) + 6);
                                for (int read = 1; read > 0 && count < buffer.Length; count += read)
                                {
                                    read = _NetStream.Read(buffer, count, buffer.Length - count);
                                }
                                Array.Resize(ref buffer, count);
                            }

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
                    catch (Exception ex) when (ex is System.IO.IOException || ex is SocketException)
                    {
                        // The client reset the connection: it is dropped, so the next one is accepted.
                        _TcpClient?.Close();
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

                        List<TAG> tags = new TAG().ConvertTag06(msg.TagList);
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
