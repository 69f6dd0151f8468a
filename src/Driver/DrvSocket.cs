/*
 * Wraps a TCP client connection whose incoming bytes a background thread pumps into a synchronized
 * queue, which the receive overloads poll. open checks network availability and pings the host
 * before it connects, then starts ProcessSocRxSream. That thread enqueues each chunk and calls the
 * virtual OnReceive, so a subclass can consume the bytes directly. bConnected and m_strErrMsg are
 * shared between the caller's thread and the reader thread: when the stream fails, the reader
 * clears bConnected and writes the error text, which makes any waiting receive loop return early.
 * A network-availability event tears the connection down when the network goes away.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Net;
using System.Text;
using System.Collections;

namespace Peldevia.Driver
{
    public class DrvSocket
    {
        private String m_strErrMsg = "";
        private String m_strIp = "127.0.0.1";
        private String m_strPort = "9000";
        private Int32 m_nTimeout = 2000;
        /// <summary>
        /// This is the reader thread's loop condition. close, the network handler and the finalizer
        /// clear it so the thread stops after its current read.
        /// </summary>
        private Boolean m_bThreadKeepAlive = true;

        /// <summary>
        /// open sets this from the socket's receive buffer size after connecting. The reader and
        /// the string receive overloads size their buffers with it, so it is zero until open
        /// succeeds.
        /// </summary>
        public Int32 MAX_BUF_SIZ;

        private Socket m_socClient;

        private Microsoft.VisualBasic.Devices.Network net = new Microsoft.VisualBasic.Devices.Network();
        protected Queue queue;
        private Thread threadReceivedDataProcess;
        public bool bConnected;

        public DrvSocket(Int32 BufSize)
        {
            // The synchronized wrapper makes single Enqueue and Dequeue calls thread-safe.
            // Multi-step reads still need a lock on SyncRoot.
            queue = Queue.Synchronized(new Queue(BufSize));
            net.NetworkAvailabilityChanged += new Microsoft.VisualBasic.Devices.NetworkAvailableEventHandler(NetEventHandler);
        }

        public DrvSocket()
        {
            queue = Queue.Synchronized(new Queue());
            net.NetworkAvailabilityChanged += new Microsoft.VisualBasic.Devices.NetworkAvailableEventHandler(NetEventHandler);
        }

        public string get_err()
        {
            return m_strErrMsg;
        }


        public Boolean open(String ip, String port, Int32 TimeOut)
        {
            // When already connected, this returns true without reconnecting, so the ip, port and
            // timeout arguments are ignored.
            if (bConnected) return true;

            if (net.IsAvailable == false)
            {
                bConnected = false;
                return false;
            }

            if (ip == "")
            {
                // Ignore.
                return false;
            }

            // The host must answer a ping; a host that accepts TCP but does not answer ping is
            // reported as unreachable.
            if (net.Ping(ip) == false)
            {
                bConnected = false;
                return false;
            }
            // The timeout is stored only after the checks pass. It applies to the two receive
            // overloads that take no timeout argument.
            m_nTimeout = TimeOut;

            m_strIp = ip;
            m_strPort = port;
            m_strErrMsg = "";

            if (m_strIp == "")
            {
                return false;
            }

            try
            {
                m_socClient = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                if (m_socClient != null)
                {
                    // The port is parsed as base 10. A FormatException from this line or from
                    // IPAddress.Parse is not caught by the SocketException handler below, so it
                    // propagates to the caller.
                    Int32 iPort = System.Convert.ToInt32(m_strPort, 10);
                    IPAddress ipAdd = IPAddress.Parse(m_strIp);
                    IPEndPoint remoteEP = new IPEndPoint(ipAdd, iPort);
                    m_socClient.Connect(remoteEP);

                    MAX_BUF_SIZ = m_socClient.ReceiveBufferSize;
                    bConnected = true;
                }
                else
                {
                    bConnected = false;
                    return false;
                }
            }
            catch (SocketException ex)
            {
                m_strErrMsg = ex.Message;

                System.Console.WriteLine(ex.Message + "|" + ex.StackTrace);

                if (m_socClient != null)
                    m_socClient.Close();
                m_socClient = null;
                bConnected = false;

                return false;
            }

            // The reader starts only after a successful connect. It is a background thread, so it
            // does not keep the process alive.
            m_bThreadKeepAlive = true;
            threadReceivedDataProcess = new Thread(new ThreadStart(this.ProcessSocRxSream));
            threadReceivedDataProcess.IsBackground = true;
            threadReceivedDataProcess.Name = "Socket Recieve Start";
            threadReceivedDataProcess.Start();

            return true;
        }

        private void NetEventHandler(Object sender, EventArgs e)
        {
            // Only loss of the network is handled; when the network becomes available again
            // nothing happens, and the caller must call open again.
            if (net.IsAvailable)
                return;

            bConnected = false;
            m_bThreadKeepAlive = false;

            if (threadReceivedDataProcess != null)
            {
                if (threadReceivedDataProcess.IsAlive)
                    threadReceivedDataProcess.Abort();

            }

            if (m_socClient != null)
            {
                m_socClient.Close();
            }
        }

        ~DrvSocket()
        {
            m_bThreadKeepAlive = false;
        }

        public void ProcessSocRxSream()
        {
            // Read blocks until data arrives. A zero-length read means the peer closed, so it is
            // turned into an exception and handled by the shared catch below.
            Stream stream = new NetworkStream(m_socClient);
            var byRx = new Byte[MAX_BUF_SIZ];

            while (m_bThreadKeepAlive)
            {
                try
                {
                    Int32 nRx = stream.Read(byRx, 0, MAX_BUF_SIZ);

                    if (nRx == 0) throw new Exception("NetworkStream Error");
                    try
                    {
                        for (Int32 i = 0; i < nRx; i++)
                            queue.Enqueue(byRx[i]);
                    }
                    catch (Exception e)
                    {
                        // If enqueuing fails, all buffered bytes are dropped and the error is
                        // rethrown with the counts, which ends the reader through the outer catch.
                        queue.Clear();
                        System.Console.WriteLine(e.Message + "|" + e.StackTrace);
                        throw new Exception(String.Format("ByteQueue Over Flow, Received Byte = {0}, Byte in Queue = {1}", nRx, queue.Count));
                    }

                    // This is called after every chunk with the shared queue. The base version
                    // does nothing, so without an override the bytes stay queued for the receive
                    // methods.
                    OnReceive(queue);
                }
                catch (Exception e)
                {
                    // If close or the network handler cleared the stop flag, the thread just
                    // exits. Otherwise it closes the socket, marks the connection down, and
                    // records the message that makes waiting receive calls return false.
                    if (!m_bThreadKeepAlive) break;
                    if (m_socClient != null)
                        m_socClient.Close();

                    m_socClient = null;
                    bConnected = false;

                    m_strErrMsg = e.Message;
                    System.Console.WriteLine("{0}", m_strErrMsg);
                    break;
                }
            }

        }

        protected virtual void OnReceive(Queue queue) { }

        public void close()
        {
            // Does nothing if the connection is already marked down, so after a reader failure the
            // thread and socket fields stay as the reader left them.
            if (!bConnected) return;
            bConnected = false;

            m_bThreadKeepAlive = false;

            if (threadReceivedDataProcess != null)
            {
                if (threadReceivedDataProcess.IsAlive)
                    threadReceivedDataProcess.Abort();

            }

            if (m_socClient != null)
            {
                m_socClient.Shutdown(SocketShutdown.Both);
                m_socClient.Close();
                m_socClient = null;
            }

        }

        public Boolean send(Byte[] byteData)
        {

            if (!bConnected)
            {
                m_strErrMsg = "connection is closed";
                return false;
            }

            try
            {
                // Only SocketException is caught. A failed send marks the connection down but does
                // not stop the reader thread.
                m_socClient.Send(byteData);
            }
            catch (SocketException ex)
            {
                m_strErrMsg = ex.Message;

                bConnected = false;
                return false;
            }

            return true;
        }

        public Boolean send(String strData)
        {
            if (!bConnected)
            {
                m_strErrMsg = "connection is closed";
                return false;
            }

            try
            {
                // ASCII encoding turns any character outside 0 to 127 into '?'.
                Byte[] byteData = Encoding.ASCII.GetBytes(strData);

                m_socClient.Send(byteData);
            }
            catch (SocketException ex)
            {
                m_strErrMsg = ex.Message;

                bConnected = false;
                return false;
            }

            return true;
        }

        public Boolean receive(out Byte[] byData, out Int32 nRx)
        {
            byData = null;
            nRx = 0;
            m_strErrMsg = "";

            if (!bConnected)
            {
                m_strErrMsg = "connection is closed";
                return false;
            }

            // The deadline is TickCount plus the stored timeout. With the default 2000 ms and a
            // start tick of 10000, the loop polls every 20 ms until the tick reaches 12000. The
            // loop tests the tick read before the sleep, so the wait can run one sleep past the
            // timeout.
            int TimeOut = System.Environment.TickCount + m_nTimeout;
            int now;
            do
            {
                if (queue.Count > 0)
                {
                    // The wrapper's Enqueue takes this same lock, so the reader cannot add bytes
                    // between reading Count and the dequeue loop; exactly nRx bytes are taken.
                    lock (queue.SyncRoot)
                    {
                        nRx = queue.Count;
                        byData = new Byte[nRx];
                        for (Int32 i = 0; i < nRx; i++)
                            byData[i] = (Byte)queue.Dequeue();
                    }
                    return true;
                }

                // The message was cleared on entry, so a non-empty one means the reader thread
                // failed while this call was waiting.
                if (m_strErrMsg != "") return false;
                now = System.Environment.TickCount;
                System.Threading.Thread.Sleep(20);
            } while (now < TimeOut);
            return false;
        }


        public Boolean receive(out String strData, out Int32 nRx)
        {
            strData = null;
            nRx = 0;
            m_strErrMsg = "";

            // The buffer is allocated before the connection check, so MAX_BUF_SIZ must already be
            // set. At most that many bytes are taken per call, and the rest stay queued.
            Byte[] byData = new Byte[MAX_BUF_SIZ];
            if (!bConnected)
            {
                m_strErrMsg = "connection is closed";
                return false;
            }

            int TimeOut = System.Environment.TickCount + m_nTimeout;
            int now;
            do
            {
                if (queue.Count > 0)
                {
                    Int32 i = 0;

                    while (queue.Count > 0 && i < byData.Length)
                        byData[i++] = (Byte)queue.Dequeue();

                    // UTF-8 decoding never yields more characters than bytes, so an array of i
                    // characters is large enough. The string then uses only the count that
                    // GetChars returns.
                    Char[] charData = new Char[i];
                    Decoder decoder = Encoding.UTF8.GetDecoder();
                    nRx = i;

                    strData = new String(charData, 0, decoder.GetChars(byData, 0, i, charData, 0));

                    return true;
                }

                if (m_strErrMsg != "") return false;
                now = System.Environment.TickCount;
                System.Threading.Thread.Sleep(50);
            } while (now < TimeOut);
            return false;
        }

        /// <summary>
        /// Uses the caller's timeout and buffer, copying up to byData.Length bytes. For example, a
        /// 16-byte buffer with 40 bytes queued returns 16 and leaves 24 for the next call. nRx is
        /// written only on success.
        /// </summary>
        public Boolean receive(Int32 nTimeout, ref Byte[] byData, ref Int32 nRx)
        {
            m_strErrMsg = "";

            if (!bConnected)
            {
                m_strErrMsg = "connection is closed";
                return false;
            }

            int TimeOut = System.Environment.TickCount + nTimeout;
            int now;
            do
            {
                if (queue.Count > 0)
                {
                    Int32 j = 0;

                    while (queue.Count > 0 && j < byData.Length)
                        byData[j++] = (Byte)queue.Dequeue();

                    nRx = j;
                    return true;
                }
                if (m_strErrMsg != "") return false;

                now = System.Environment.TickCount;
                System.Threading.Thread.Sleep(20);
            } while (now < TimeOut);
            return false;
        }

        /// <summary>
        /// Works like the string overload above, but with a caller-supplied timeout and a 10 ms
        /// poll interval.
        /// </summary>
        public Boolean receive(Int32 nTimeout, out String strData, out Int32 nRx)
        {
            strData = null;
            nRx = 0;
            m_strErrMsg = "";

            Byte[] byData = new Byte[MAX_BUF_SIZ];
            if (!bConnected)
            {
                m_strErrMsg = "connection is closed";
                return false;
            }

            int TimeOut = System.Environment.TickCount + nTimeout;
            int now;
            do
            {
                if (queue.Count > 0)
                {
                    Int32 i = 0;

                    while (queue.Count > 0 && i < byData.Length)
                        byData[i++] = (Byte)queue.Dequeue();

                    Char[] charData = new Char[i];
                    Decoder decoder = Encoding.UTF8.GetDecoder();
                    nRx = i;

                    strData = new String(charData, 0, decoder.GetChars(byData, 0, i, charData, 0));
                    return true;
                }
                if (m_strErrMsg != "") return false;

                now = System.Environment.TickCount;
                System.Threading.Thread.Sleep(10);
            } while (now < TimeOut);
            return false;
        }

        /// <summary>
        /// bAddEmpty keeps empty fields, so "a,,b" gives three parts with it and two without it.
        /// </summary>
        public void StringToken(String strSrc, Char[] chDeliminator, out String[] strRetAry, Boolean bAddEmpty)
        {
            if (bAddEmpty)
                strRetAry = strSrc.Split(chDeliminator);
            else
                strRetAry = strSrc.Split(chDeliminator, StringSplitOptions.RemoveEmptyEntries);
        }

    }

}
