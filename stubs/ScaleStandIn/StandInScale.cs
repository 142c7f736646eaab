// Stand-in for the weighing scale device, which these machines lack. It is not the device's
// firmware: it listens on 127.0.0.1, and to each request of its own protocol it answers one frame
// that carries a fixed weight, laid out as the driver reads it. A request of any other
// protocol gets no reply, as from a real scale of that type.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using DriverCAS_DB2_CI;

namespace ScaleStandIn
{
    public sealed class StandInScale : IDisposable
    {
        readonly TcpListener listener;
        readonly byte[] request;
        readonly byte[] reply;
        volatile Socket current;

        public StandInScale(ScaleType type, double weight, int port = 0)
        {
            string text = weight.ToString(CultureInfo.InvariantCulture);
            switch (type)
            {
                case ScaleType.CI5010_F22_3:
                    request = new byte[] { 0x30, 0x31, 0x52, 0x57, 0x0D, 0x0A };
                    reply = Frame(28, new byte[0], 15, 8, text, true);
                    break;
                case ScaleType.CI5010_F22_5:
                    request = new byte[] { 0x01 };
                    reply = Frame(22, new byte[0], 9, 8, text, true);
                    break;
                case ScaleType.DB2:
                    request = new byte[] { 0x01, 0x02, 0x01, 0xF2, 0xE2, 0x03, 0x04, 0x07 };
                    string hundredths = Math.Round(weight * 100).ToString(CultureInfo.InvariantCulture);
                    reply = Frame(16, new byte[] { 0x01, 0x02 }, 3, 11, hundredths, false);
                    break;
                case ScaleType.DB2_NEW:
                    request = new byte[] { 0x05, 0x11 };
                    reply = Frame(16, new byte[] { 0x06, 0x01, 0x02 }, 4, 7, text, false);
                    break;
                default:
                    throw new ArgumentException("No protocol of its own: " + type);
            }
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        // Spaces everywhere but the header, the right-aligned weight text and, for CI, CR LF at the end.
        static byte[] Frame(int length, byte[] header, int field, int width, string weight, bool crlf)
        {
            byte[] frame = Enumerable.Repeat((byte)' ', length).ToArray();
            header.CopyTo(frame, 0);
            Encoding.ASCII.GetBytes(weight.PadLeft(width)).CopyTo(frame, field);
            if (crlf)
            {
                frame[length - 2] = 13;
                frame[length - 1] = 10;
            }
            return frame;
        }

        // One connection after another, until disposed. A connection that breaks ends alone.
        void Serve()
        {
            while (true)
            {
                Socket socket;
                try
                {
                    socket = listener.AcceptSocket();
                }
                catch (Exception)
                {
                    return; // stopped by Dispose
                }
                using (socket)
                {
                    current = socket;
                    try
                    {
                        Answer(socket);
                    }
                    catch (Exception e) when (e is SocketException || e is ObjectDisposedException) { }
                }
            }
        }

        // The bytes are read as a stream: whenever those so far end with the request, the frame
        // goes out in one write. Anything else, another protocol's request too, goes unanswered.
        void Answer(Socket socket)
        {
            byte[] chunk = new byte[256];
            var got = new List<byte>();
            int n;
            while ((n = socket.Receive(chunk)) > 0)
            {
                got.AddRange(chunk.Take(n));
                if (got.Count < request.Length)
                    continue;
                if (got.Skip(got.Count - request.Length).SequenceEqual(request))
                {
                    socket.Send(reply);
                    got.Clear();
                }
                else
                    got.RemoveRange(0, got.Count - request.Length + 1);
            }
        }

        public void Dispose()
        {
            listener.Stop();
            current?.Close();
        }
    }
}
