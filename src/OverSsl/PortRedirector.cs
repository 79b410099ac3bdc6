/*
 * Relays TCP connections. Each PortRedirector listens on the local endpoint from its
 * PortConnectData, and for every accepted client it opens a connection to the remote endpoint,
 * optionally wraps that side in an SslStream, and copies bytes both ways until both directions
 * end. Accepting is a chain of asynchronous calls: each callback ends its accept, starts the next
 * one, and then serves its own connection synchronously on its thread. Each AsyncReadWriteData
 * pumps one direction and signals an AutoResetEvent when it stops, and the callback waits on these
 * events before half-closing and tearing down.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.IO;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace Fenrotec.OverSsl
{
    class PortRedirector
    {
        internal class MessageEventArgs : EventArgs
        {
            private string message;

            public string Message
            {
                get
                {
                    // A null message reads as an empty string, so Message never returns null.
                    return this.message ?? string.Empty;
                }
            }

            internal MessageEventArgs(string message)
            {
                this.message = message;
            }
        }

        /// <summary>
        /// OverSslClient subscribes to this event to write the messages to the event log.
        /// </summary>
        internal event EventHandler<MessageEventArgs> GetMessage;

        /// <summary>
        /// Raises GetMessage only when release is true, because isDebug is a local constant false.
        /// The handler is copied to a local before the null check so the same delegate is checked
        /// and called. Handler exceptions are ignored so that logging cannot end a connection.
        /// </summary>
        private void EventMessage(string message, bool release = false)
        {
            bool isDebug = false;

            if (isDebug || release)
            {
                EventHandler<MessageEventArgs> eh = this.GetMessage;

                if (eh != null)
                {
                    MessageEventArgs e = new MessageEventArgs(message);

                    try
                    {
                        eh(this, e);
                    }
                    catch
                    {
                        // 無視
                    }
                }
            }
        }

        /*******************************************************************/

        private PortConnectData pcd;
        private TcpListener listener;

        internal PortRedirector(PortConnectData pcdata)
        {
            if (pcdata == null)
            {
                throw new ArgumentNullException("pcdata");
            }

            this.pcd = pcdata;
            // Binding and starting happen in the constructor, so a bind failure throws out of
            // construction and no redirector is returned.
            this.listener = new TcpListener(this.PortConnection.LocalAddress, this.PortConnection.LocalPort);
            this.Listener.Start();
            // This starts the accept chain; every later accept is started from the previous
            // callback.
            this.DoBeginAcceptTcpClient();
        }

        internal PortConnectData PortConnection
        {
            get
            {
                return this.pcd;
            }
        }

        internal TcpListener Listener
        {
            get
            {
                return this.listener;
            }
        }

        private void DoBeginAcceptTcpClient()
        {
            this.Listener.BeginAcceptTcpClient(
                new AsyncCallback(DoAcceptTcpClientCallback),
                this);
            this.EventMessage("BeginAcceptTcpClient called");
        }

        private static TcpClient DoEndAcceptTcpClient(IAsyncResult ar)
        {
            PortRedirector myRedir = (PortRedirector)ar.AsyncState;
            // After Listener.Stop this call throws, which ends the chain; the exception reaches
            // the callback's catch and is reported.
            TcpClient srcClient = myRedir.Listener.EndAcceptTcpClient(ar);

            try
            {
                // The next accept starts before this connection is relayed, so new clients are
                // accepted while earlier ones are still being served.
                myRedir.DoBeginAcceptTcpClient(); // 次を受け付け
            }
            catch
            {
                // If the next accept cannot start, the client just accepted is disposed and the
                // exception is rethrown, so that socket is not left open.
                using (srcClient) { }; // ディスポ解放
                throw;
            }

            return srcClient;
        }

        private static TcpClient CreateTcpClient(IPAddress addr, int port)
        {
            TcpClient destClient = new TcpClient();

            try
            {
                // Connect blocks the callback thread until the remote side answers. A failed
                // connect disposes the client and rethrows, and the accepted client is then closed
                // by its using block.
                destClient.Connect(addr, port);
            }
            catch
            {
                using (destClient) { }; // ディスポ解放
                throw;
            }

            return destClient;
        }

        private static void DoAcceptTcpClientCallback(IAsyncResult ar)
        {
            try
            {
                PortRedirector myRedir = (PortRedirector)ar.AsyncState;
                myRedir.EventMessage("CallbackMethod called");

                using (TcpClient clientA = DoEndAcceptTcpClient(ar))
                {
                    using (TcpClient clientB = CreateTcpClient(
                        myRedir.PortConnection.RemoteAddress,
                        myRedir.PortConnection.RemotePort))
                    {
                        myRedir.EventMessage("Accept & Create called");

                        if (clientB.Connected)
                        {
                            // [2010/06/29]Nagleアルゴリズム無効化
                            clientA.NoDelay = true;
                            clientB.NoDelay = true;

                            Stream streamA = clientA.GetStream();
                            Stream streamB = clientB.GetStream();

                            myRedir.EventMessage("Stream Created");

                            // SSLが必要であれば
                            if (myRedir.PortConnection.Ssl)
                            {
                                SslStream sslStream = new SslStream(streamB, false);
                                // The remote certificate is checked against RemoteHostName using
                                // the default validation. A failed handshake throws, and the using
                                // blocks close both sockets. Only the remote leg is encrypted; the
                                // local client uses plain TCP.
                                sslStream.AuthenticateAsClient(myRedir.PortConnection.RemoteHostName);
                                // From here on streamB is the SslStream, so both pumps and the
                                // final Close go through it.
                                streamB = sslStream;

                                myRedir.EventMessage("SslStream Created");
                            }

                            using (AutoResetEvent autoEvent = new AutoResetEvent(false), autoEvent2 = new AutoResetEvent(false))
                            {
                                // Each direction pumps on its own and signals its own event at
                                // EOF or an error.
                                AsyncReadWriteData aToB = new AsyncReadWriteData(streamA, streamB, autoEvent);
                                AsyncReadWriteData bToA = new AsyncReadWriteData(streamB, streamA, autoEvent2);

                                myRedir.EventMessage("AsyncReadWriteData Created");

                                // ended is 0 when the client-to-remote direction finished first
                                // and 1 when the remote-to-client direction did.
                                int ended = WaitHandle.WaitAny(new WaitHandle[] { autoEvent, autoEvent2 });

                                myRedir.EventMessage("autoEvent Signaled");

                                // The first direction's end is passed on as a half-close of the
                                // socket it wrote to, and the other direction runs to its own end,
                                // so a reply that comes later is still delivered.
                                try
                                {
                                    (ended == 0 ? clientB : clientA).Client.Shutdown(SocketShutdown.Send);
                                }
                                catch
                                {
                                    // 無視
                                }

                                (ended == 0 ? autoEvent2 : autoEvent).WaitOne();

                                // Both directions have ended here. The streams are closed a second
                                // later.
                                Thread.Sleep(1000);

                                try
                                {
                                    // Flushes run after the one-second wait. Errors from streams
                                    // that the peer has already closed are ignored.
                                    streamA.Flush();
                                }
                                catch
                                {
                                    // 無視
                                }

                                try
                                {
                                    streamB.Flush();
                                }
                                catch
                                {
                                    // 無視                                
                                }
                            }

                            try
                            {
                                // The remote stream is closed before the local one. An SslStream
                                // created with leaveInnerStreamOpen set to false also closes the
                                // network stream beneath it.
                                streamB.Close();
                            }
                            catch
                            {
                                // 無視                                
                            }

                            try
                            {
                                streamA.Close();
                            }
                            catch
                            {
                                // 無視
                            }
                            //	終了
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ((PortRedirector)ar.AsyncState).EventMessage(
                    "Exception occured at async-callback." +
                    Environment.NewLine +
                    ex.ToString(), true);
            }
        }
    }

    /// <summary>
    /// Copies readStream into writeStream in 8192-byte chunks until EOF or an error, then signals
    /// its event.
    /// </summary>
    class AsyncReadWriteData
    {
        // 非同期読み書きクラス

        private Stream readStream;
        private Stream writeStream;
        private AutoResetEvent autoEvent;
        /// <summary>
        /// Each direction has its own buffer. It can be reused because the next read starts only
        /// after the previous chunk has been written.
        /// </summary>
        private byte[] buffer = new byte[8192];

        internal AsyncReadWriteData(Stream readStream, Stream writeStream, AutoResetEvent autoEvent)
        {
            this.readStream = readStream;
            this.writeStream = writeStream;
            this.autoEvent = autoEvent;

            // Reading starts in the constructor, so the pump runs as soon as the object exists.
            this.DoBeginRead();
        }

        private void DoBeginRead()
        {
            this.readStream.BeginRead(this.buffer, 0, this.buffer.Length, new AsyncCallback(DoEndRead), this);
        }

        private static void DoEndRead(IAsyncResult ar)
        {
            AsyncReadWriteData myData = (AsyncReadWriteData)ar.AsyncState;

            try
            {
                int length = myData.readStream.EndRead(ar);

                // A read of 0 bytes means the peer has closed its sending side.
                if (length > 0)
                {
                    // Write is synchronous, so a chunk is fully written before the next read
                    // starts, and a slow writer holds the reader back.
                    myData.writeStream.Write(myData.buffer, 0, length);
                    myData.DoBeginRead();
                }
                else
                {
                    // The flush comes before the signal, so data already written is pushed out
                    // before the callback half-closes the other socket.
                    myData.writeStream.Flush();
                    myData.autoEvent.Set();
                }
            }
            catch
            {
                // 無視
                try
                {
                    // A read or write error ends this direction the same way an end of stream
                    // does: flush as far as possible, then signal, so the waiting callback sees
                    // the failure as an end.
                    myData.writeStream.Flush();
                }
                catch
                {
                    // 無視
                }

                try
                {
                    myData.autoEvent.Set();
                }
                catch
                {
                    // 無視
                }
            }
        }
    }
}
