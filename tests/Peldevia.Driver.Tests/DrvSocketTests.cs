/*
 * Tests DrvSocket against a loopback TCP listener that answers each chunk it reads with "echo:"
 * plus that chunk. The cases cover the string, byte and buffer send and receive calls used here,
 * closing, a refused connection, the cap on what one receive returns, and the OnReceive hook.
 * Recorder drains the queue that OnReceive is given. Backlog exposes the count of the protected
 * queue, so a test can wait until enough bytes have arrived before it receives.
 */
using System;
using System.Collections;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Peldevia.Driver.Tests
{
    public class DrvSocketTests
    {
        private class Recorder : DrvSocket
        {
            public String Received = "";

            /// <summary>
            /// Each queued item is unboxed as Byte before it becomes a Char, so an item of any
            /// other type would throw InvalidCastException.
            /// </summary>
            protected override void OnReceive(Queue queue)
            {
                while (queue.Count > 0)
                    Received += (Char)(Byte)queue.Dequeue();
            }
        }

        private class Backlog : DrvSocket
        {
            public Int32 Queued
            {
                get { return queue.Count; }
            }
        }

        /// <summary>
        /// Port 0 lets the OS pick a free port, returned as the string that open expects. The
        /// listener serves one client, echoing each read of up to 256 bytes with its own "echo:"
        /// prefix until Read returns 0, then stops.
        /// </summary>
        private static String StartEchoListener()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Task.Run(() =>
            {
                using (TcpClient client = listener.AcceptTcpClient())
                {
                    NetworkStream stream = client.GetStream();
                    Byte[] buffer = new Byte[256];
                    Int32 count;
                    while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        Byte[] reply = Encoding.ASCII.GetBytes("echo:" + Encoding.ASCII.GetString(buffer, 0, count));
                        stream.Write(reply, 0, reply.Length);
                    }
                }
                listener.Stop();
            });
            return ((IPEndPoint)listener.LocalEndpoint).Port.ToString();
        }

        [Fact]
        public void ExchangesThroughEachReceiveUntilClosed()
        {
            DrvSocket socket = new DrvSocket();
            Assert.True(socket.open("127.0.0.1", StartEchoListener(), 2000));
            String text;
            Int32 count;

            Assert.True(socket.send("hello\n"));
            Assert.True(socket.receive(out text, out count));
            Assert.Equal("echo:hello\n", text);
            // "echo:hello\n" is 5 + 6 = 11 bytes.
            Assert.Equal(11, count);

            Assert.True(socket.send(Encoding.ASCII.GetBytes("abc")));
            Byte[] bytes;
            Assert.True(socket.receive(out bytes, out count));
            Assert.Equal(Encoding.ASCII.GetBytes("echo:abc"), bytes);
            Assert.Equal(8, count);

            Assert.True(socket.send("xyz"));
            Assert.True(socket.receive(1000, out text, out count));
            Assert.Equal("echo:xyz", text);
            Assert.Equal(8, count);

            Byte[] buffer = new Byte[64];
            count = 0;
            Assert.True(socket.send("q"));
            // This overload fills the caller's buffer and sets count: the 6 bytes of "echo:q" fit
            // in 64.
            Assert.True(socket.receive(1000, ref buffer, ref count));
            Assert.Equal(6, count);
            Assert.Equal("echo:q", Encoding.ASCII.GetString(buffer, 0, count));

            socket.close();
            // After close, send fails and get_err reports the closed connection.
            Assert.False(socket.send("late"));
            Assert.Equal("connection is closed", socket.get_err());
        }

        [Fact]
        public void ReceivesHandOutNoMoreThanTheirBuffersHold()
        {
            Backlog socket = new Backlog();
            Assert.True(socket.open("127.0.0.1", StartEchoListener(), 2000));
            // A block of MAX_BUF_SIZ bytes comes back with at least 5 extra prefix bytes, so the
            // queue can hold more than one receive hands out.
            String block = new String('a', socket.MAX_BUF_SIZ);
            String text;
            Int32 count;

            Assert.True(socket.send(block));
            // Waiting until the queue exceeds MAX_BUF_SIZ ensures the receive has more than it may
            // return, so count shows the cap rather than what happened to have arrived.
            Assert.True(SpinWait.SpinUntil(() => socket.Queued > socket.MAX_BUF_SIZ, 5000));
            Assert.True(socket.receive(out text, out count));
            Assert.Equal(socket.MAX_BUF_SIZ, count);

            Assert.True(socket.send(block));
            Assert.True(SpinWait.SpinUntil(() => socket.Queued > socket.MAX_BUF_SIZ, 5000));
            Assert.True(socket.receive(1000, out text, out count));
            Assert.Equal(socket.MAX_BUF_SIZ, count);

            Byte[] buffer = new Byte[64];
            // The bytes left over from both echoes are expected to fill all 64 bytes, so count is
            // capped at the buffer length.
            Assert.True(socket.receive(1000, ref buffer, ref count));
            Assert.Equal(64, count);
            socket.close();
        }

        [Fact]
        public void ByteReceiveKeepsWhatArrivesWhileItCopies()
        {
            DrvSocket socket = new DrvSocket();
            Assert.True(socket.open("127.0.0.1", StartEchoListener(), 2000));
            Byte[] bytes;
            Int32 count, echoed = 0;

            // A million bytes echo back in many prefixed pieces, so only 'a' bytes are counted,
            // until all have arrived or a receive fails.
            Assert.True(socket.send(new String('a', 1000000)));
            while (echoed < 1000000 && socket.receive(out bytes, out count))
                echoed += Array.FindAll(bytes, b => b == 'a').Length;
            Assert.Equal(1000000, echoed);
            socket.close();
        }

        [Fact]
        public void OpenFailsWhereNothingListens()
        {
            // Binding a free port and then stopping leaves nothing listening there, so the connect
            // is refused.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            String port = ((IPEndPoint)listener.LocalEndpoint).Port.ToString();
            listener.Stop();

            DrvSocket socket = new DrvSocket();
            Assert.False(socket.open("127.0.0.1", port, 2000));
            Assert.Contains("refused", socket.get_err());
        }

        [Fact]
        public void SubclassSeesReceivedBytes()
        {
            Recorder recorder = new Recorder();
            Assert.True(recorder.open("127.0.0.1", StartEchoListener(), 2000));

            Assert.True(recorder.send("ping"));
            // Received fills through OnReceive without any receive call, so the test polls for up
            // to 2000 ms.
            Assert.True(SpinWait.SpinUntil(() => recorder.Received == "echo:ping", 2000));
            recorder.close();
        }
    }
}
