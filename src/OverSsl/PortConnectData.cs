/*
 * Holds the endpoints for one mapping: the local address and port to listen on, the remote address
 * and port to connect to, the host name used for SSL, and the raw setting text. The constructor
 * rejects null addresses and ports outside 0 to 65535. After construction the values are only
 * read.
 */
using System;
using System.Net;

namespace Fenrotec.OverSsl
{
    class PortConnectData
    {
        private IPAddress localAddr;
        private IPAddress remoteAddr;
        private int localPort;
        private int remotePort;
        // [2010/04/29]
        private string remoteHost;
        private string setting;

        internal PortConnectData(IPAddress localAddr, int localPort,IPAddress remoteAddr, int remotePort, string remoteHost, string setting)
        {
            if (localAddr == null)
            {
                throw new ArgumentNullException("localAddr");
            }

            if (remoteAddr == null)
            {
                throw new ArgumentNullException("remoteAddr");
            }

            // These bounds match the checks in LoadConfig, so mappings built there pass them.
            if (localPort > IPEndPoint.MaxPort || localPort < 0)
            {
                throw new ArgumentOutOfRangeException("localPort");
            }

            if (remotePort > IPEndPoint.MaxPort || remotePort < 0)
            {
                throw new ArgumentOutOfRangeException("remotePort");
            }

            this.localAddr = localAddr;
            this.localPort = localPort;
            this.remoteAddr = remoteAddr;
            this.remotePort = remotePort;
            // remoteHost may be null or empty; that is how a mapping without SSL is expressed.
            this.remoteHost = remoteHost;
            this.setting = setting;
        }

        internal IPAddress LocalAddress
        {
            get
            {
                return this.localAddr;
            }
        }

        internal IPAddress RemoteAddress
        {
            get
            {
                return this.remoteAddr;
            }
        }

        internal int LocalPort
        {
            get
            {
                return this.localPort;
            }
        }

        internal int RemotePort
        {
            get
            {
                return this.remotePort;
            }
        }

        internal string RemoteHostName
        {
            get
            {
                return this.remoteHost;
            }
        }

        /// <summary>
        /// SSL is on exactly when a host name is present. LoadConfig passes null for RS=off, so the
        /// name is both the switch and the target name for the certificate check.
        /// </summary>
        internal bool Ssl
        {
            get
            {
                return !string.IsNullOrEmpty(this.RemoteHostName);
            }
        }

        internal string Setting
        {
            get
            {
                return this.setting;
            }
        }
    }
}
