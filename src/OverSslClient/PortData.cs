/*
 * Describes the endpoints of one forwarding rule. PortData holds a host name, a port and an
 * IPAddress resolved once at construction. PortConnectData pairs a catch endpoint with a target
 * endpoint and an SSL flag. The catch address binds the listener, and the target name is used to
 * connect and to authenticate SSL.
 */
using System;
using System.Net;

namespace Fenrotec.OverSslClient
{
    class PortData
    {
        private string hostname;
        private IPAddress hostaddress;
        /// <summary>
        /// -1 marks that no port has been found yet; the string constructor checks for it after
        /// parsing.
        /// </summary>
        private int port = -1;

        /// <summary>
        /// Rejects null or blank names and negative ports, then stores the trimmed name and
        /// resolves it. No upper port bound is checked here.
        /// </summary>
        internal PortData(string hostname, int port)
        {
            if (String.IsNullOrEmpty(hostname))
            {
                throw new ArgumentNullException("hostname");
            }
            if (String.IsNullOrEmpty(hostname.Trim()))
            {
                throw new ArgumentOutOfRangeException("hostname");
            }
            if (port < 0)
            {
                throw new ArgumentOutOfRangeException("port");
            }

            this.hostname = hostname.Trim();
            this.port = port;
            this.SetHostAddress(this.hostname);
        }

        internal PortData(string nameandport)
        {
            if (String.IsNullOrEmpty(nameandport))
            {
                throw new ArgumentNullException("nameandport");
            }
            // The first non-empty piece becomes the host. After that, the first piece that parses
            // as an integer becomes the port and the rest is ignored. For example, "host::x:80:90"
            // splits into "host", "", "x", "80" and "90", giving host "host" and port 80.
            string[] hostandport = nameandport.Split(':');
            foreach (string str in hostandport)
            {
                if (!String.IsNullOrEmpty(str))
                {
                    if (String.IsNullOrEmpty(this.hostname))
                    {
                        this.hostname = str.Trim();
                    }
                    else
                    {
                        int n;
                        if (Int32.TryParse(str.Trim(), out n))
                        {
                            this.port = n;
                            break;
                        }
                    }
                }
            }
            // A missing host or port, or a negative parsed port such as "-5", is rejected here.
            if (String.IsNullOrEmpty(this.hostname) || this.port < 0)
            {
                throw new ArgumentOutOfRangeException("nameandport");
            }
            this.SetHostAddress(this.hostname);
        }

        internal string HostName { get { return this.hostname; } }

        private void SetHostAddress(string hostname)
        {
            // These wildcard spellings map straight to IPAddress.Any or IPv6Any without a DNS
            // lookup.
            if (hostname == "0.0.0.0")
            {
                this.hostaddress = IPAddress.Any;
                return;
            }
            if (hostname == "::" || hostname == "0::0" || hostname == "::0" || hostname == "0:0:0:0:0:0:0:0")
            {
                this.hostaddress = IPAddress.IPv6Any;
                return;
            }
            // Any other name or literal is resolved through DNS and the first returned address is
            // kept; a failed lookup throws to the caller.
            this.hostaddress = Dns.GetHostAddresses(HostName)[0];
        }

        internal IPAddress HostAddress { get { return this.hostaddress; } }
        internal int Port { get { return this.port; } }

        public override string ToString()
        {
            return HostName + ":" + this.port.ToString();
        }
    }

    class PortConnectData
    {
        private PortData catchPort;
        private PortData targetPort;
        private bool ssl = true;

        internal PortConnectData(PortData catchPort, PortData targetPort, bool ssl)
        {
            if (catchPort == null)
            {
                throw new ArgumentNullException("catchPort");
            }
            if (targetPort == null)
            {
                throw new ArgumentNullException("targetPort");
            }
            this.catchPort = catchPort;
            this.targetPort = targetPort;
            this.ssl = ssl;
        }

        internal PortData CatchPort { get { return this.catchPort; } }
        internal PortData TargetPort { get { return this.targetPort; } }
        internal bool Ssl { get { return this.ssl; } }

        public override string ToString()
        {
            return String.Join(",", new string[] { CatchPort.ToString(), TargetPort.ToString(), Ssl ? "S" : "N" });
        }
    }
}
