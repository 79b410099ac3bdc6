/*
 * Forwards each connection accepted on the catch endpoint to the target, optionally wrapping the
 * target side in SSL. The constructor opens the listener and posts the first asynchronous accept.
 * Each accept callback posts the next accept and then serves its client synchronously, so a
 * connection holds its callback thread until it ends. AsyncReadWriteData copies one direction with
 * chained asynchronous reads and signals an AutoResetEvent when that direction ends. Progress and
 * failures are reported through the GetMessage event.
 */
using System;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Threading;

namespace Fenrotec.OverSslClient
{
    /// <summary>
    /// Listens on the catch port. For each accepted client it opens a connection to the target and
    /// copies bytes both ways until both sides end.
    /// </summary>
    class PortRedirector
    {
        internal class MessageEventArgs : EventArgs
        {
            private string message;

            public string Message
            {
                // A null message is read as an empty string.
                get { if (this.message != null) { return this.message; } else { return String.Empty; } }
            }

            internal MessageEventArgs(string message)
            {
                this.message = message;
            }
        }

        internal event EventHandler<MessageEventArgs> GetMessage;

        private void EventMessage(string message)
        {
            // Copies the delegate so an unsubscribe between the check and the call cannot null it.
            // Handler exceptions are dropped so logging never breaks forwarding.
            EventHandler<MessageEventArgs> handler = this.GetMessage;
            if (handler != null)
            {
                MessageEventArgs e = new MessageEventArgs(message);
                try { handler(this, e); }
                catch { }
            }
        }


        // constructor
        internal PortRedirector(PortConnectData pcdata)
        {
            if (pcdata == null)
            {
                throw new ArgumentNullException("pcdata");
            }
            this.pcd = pcdata;
            this.listener = new TcpListener(this.PortConnection.CatchPort.HostAddress, this.PortConnection.CatchPort.Port);
            this.Listener.Start();
            DoBeginAcceptTcpClient();
        }

        private PortConnectData pcd;
        internal PortConnectData PortConnection { get { return this.pcd; } }

        private TcpListener listener;
        internal TcpListener Listener { get { return this.listener; } }

        private void DoBeginAcceptTcpClient()
        {
            // The instance is passed as async state because the callback is static.
            this.Listener.BeginAcceptTcpClient(new AsyncCallback(DoAcceptTcpClientCallback), this);
            this.EventMessage("BeginAcceptTcpClient called");
        }

        private static void DoAcceptTcpClientCallback(IAsyncResult ar)
        {
            try
            {
                PortRedirector instance = (PortRedirector)ar.AsyncState;

                instance.EventMessage("CallbackMethod called");
                // The next accept is posted before this client is handled, so other clients can
                // connect while this callback stays busy. Once the listener is stopped, this call
                // or EndAcceptTcpClient throws and the outer catch logs it, which ends the accept
                // chain.
                instance.DoBeginAcceptTcpClient();

                using (TcpClient tcpClient = instance.Listener.EndAcceptTcpClient(ar))
                {
                    // The target is connected synchronously by host name, which is resolved again
                    // rather than taken from HostAddress. A refused connection throws and drops
                    // the client.
                    using (TcpClient targetTcpClient = new TcpClient(instance.PortConnection.TargetPort.HostName, instance.PortConnection.TargetPort.Port))
                    {
                        instance.EventMessage("Accept & Create called");
                        if (targetTcpClient.Connected)
                        {
                            tcpClient.NoDelay = true;
                            targetTcpClient.NoDelay = true;

                            Stream targetStream = targetTcpClient.GetStream();
                            Stream clientStream = tcpClient.GetStream();
                            instance.EventMessage("Stream Created");

                            if (instance.PortConnection.Ssl)
                            {
                                // leaveInnerStreamOpen is false, so closing the SslStream also
                                // closes the target network stream.
                                SslStream sslStream = new SslStream(targetStream, false);
                                // The server certificate is checked against the target host name
                                // with default validation; a failed handshake throws, and the
                                // outer catch drops the client.
                                sslStream.AuthenticateAsClient(instance.PortConnection.TargetPort.HostName);
                                targetStream = sslStream;
                                instance.EventMessage("SslStream Created");
                            }

                            // Each direction signals its own event when it ends. The first end is
                            // passed on as a half-close of the socket that direction wrote to,
                            // and the other direction runs to its own end.
                            using (AutoResetEvent autoEvent = new AutoResetEvent(false), autoEvent2 = new AutoResetEvent(false))
                            {
                                // Both copiers start reading inside their constructors, so
                                // forwarding begins as soon as each is created.
                                AsyncReadWriteData clientToTarget = new AsyncReadWriteData(clientStream, targetStream, autoEvent);
                                AsyncReadWriteData targetToClient = new AsyncReadWriteData(targetStream, clientStream, autoEvent2);

                                instance.EventMessage("AsyncReadWriteData Created");
                                // Index 0 means the client-to-target direction ended first.
                                int ended = WaitHandle.WaitAny(new WaitHandle[] { autoEvent, autoEvent2 });
                                instance.EventMessage("autoEvent Signaled");
                                try { (ended == 0 ? targetTcpClient : tcpClient).Client.Shutdown(SocketShutdown.Send); }
                                catch { }
                                (ended == 0 ? autoEvent2 : autoEvent).WaitOne();
                                // Both directions have ended here. The streams are closed a second
                                // later.
                                Thread.Sleep(1000);
                            }

                            try { targetStream.Close(); }
                            catch { }

                            try { clientStream.Close(); }
                            catch { }
                        }
                    }
                }

            }
            catch
            {
                ((PortRedirector)ar.AsyncState).EventMessage("非同期接続要求処理中例外発生");
            }
        }
    }

    class AsyncReadWriteData
    {
        private Stream readStream;
        private Stream writeStream;
        private AutoResetEvent autoEvent;

        /// <summary>
        /// 8 * 1024 = 8192 bytes per direction. The buffer can be reused because the next read is
        /// posted only after the write of the previous chunk returns.
        /// </summary>
        private byte[] buffer = new byte[8 * 1024];

        internal AsyncReadWriteData(Stream readStream, Stream writeStream, AutoResetEvent autoEvent)
        {
            this.readStream = readStream;
            this.writeStream = writeStream;
            this.autoEvent = autoEvent;
            this.DoBeginRead();
        }

        private void DoBeginRead()
        {
            // Passing this as state lets the static callback find the streams and buffer.
            this.readStream.BeginRead(buffer, 0, buffer.Length, DoEndRead, this);
        }

        private static void DoEndRead(IAsyncResult ar)
        {
            AsyncReadWriteData instance = (AsyncReadWriteData)ar.AsyncState;
            try
            {
                // A count of 0 means the reader reached end of stream, as after the peer's
                // half-close.
                int length = instance.readStream.EndRead(ar);
                if (length > 0)
                {
                    // The write is synchronous, so a slow writer holds back further reads in this
                    // direction.
                    instance.writeStream.Write(instance.buffer, 0, length);
                    instance.DoBeginRead();
                }
                else
                {
                    // Flushing before the signal means the waiter's half-close comes after all
                    // written data.
                    instance.writeStream.Flush();
                    instance.autoEvent.Set();
                }
            }
            catch
            {
                // A read or write error also ends this direction. Set is guarded because the event
                // may already be disposed.
                try { instance.writeStream.Flush(); }
                catch { }
                try { instance.autoEvent.Set(); }
                catch { }
            }
        }
    }
}
