// Stand-in for the WiFi tag gateway, a device these machines lack: it connects to HOST:PORT,
// writes each HEX argument as one packet, with a short pause between them, and closes.
// Run: dotnet run stubs/Gateway.cs -- HOST PORT HEX...
using System.Net.Sockets;

using TcpClient client = new TcpClient(args[0], int.Parse(args[1]));
NetworkStream stream = client.GetStream();
foreach (string hex in args[2..])
{
    stream.Write(Convert.FromHexString(hex));
    Thread.Sleep(500);
}
