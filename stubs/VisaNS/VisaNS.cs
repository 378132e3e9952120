// Replaces NI's NationalInstruments.VisaNS for this project, with only the members the examples call.
// It opens TCPIP INSTR resources and speaks VXI-11 to them: the portmapper gives the core channel's
// port, then the session links to device inst0 and writes, reads and polls through that link.
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace NationalInstruments.VisaNS
{
    public class VisaException : Exception
    {
        public VisaException(string message) : base(message)
        {
        }
    }

    // The IEEE 488.2 status byte.
    [Flags]
    public enum StatusByteFlags
    {
        None = 0,
        ErrorQueueNotEmpty = 0x04,
        MessageAvailable = 0x10
    }

    public class ResourceManager
    {
        private static readonly ResourceManager localManager = new ResourceManager();

        public static ResourceManager GetLocalManager()
        {
            return localManager;
        }

        // Opens "TCPIP[board]::host::INSTR".
        public Session Open(string resourceName)
        {
            Match match = Regex.Match(resourceName, @"^TCPIP\d*::([^:]+)::INSTR$", RegexOptions.IgnoreCase);
            if (!match.Success)
            {
                throw new VisaException("Unsupported resource name: " + resourceName);
            }
            return new MessageBasedSession(match.Groups[1].Value);
        }
    }

    public abstract class Session : IDisposable
    {
        public abstract void Dispose();
    }

    public class MessageBasedSession : Session
    {
        private readonly TcpClient client;
        private readonly uint link;
        private readonly int maxRecvSize;
        private uint xid;
        private int timeout = 2000;

        // Milliseconds: each call's io_timeout and the socket's send and receive limit.
        public int Timeout
        {
            get { return timeout; }
            set { timeout = client.SendTimeout = client.ReceiveTimeout = value; }
        }

        public byte TerminationCharacter { get; set; } = 0x0A;
        public bool TerminationCharacterEnabled { get; set; }
        public bool SendEndEnabled { get; set; } = true;
        public int DefaultBufferSize { get; set; } = 4096;

        internal MessageBasedSession(string host)
        {
            int port;
            using (TcpClient portMapper = Connect(host, 111))
            {
                port = (int)Call(portMapper, Rpc.PortMapper, 2, 3, "GETPORT", new Xdr().Put(Rpc.DeviceCore).Put(1).Put(6).Put(0)).GetUInt();
            }
            if (port == 0)
            {
                throw new VisaException("No VXI-11 core channel is registered at " + host);
            }
            client = Connect(host, port);
            Xdr reply = Device(10, "create_link", new Xdr().Put(0).Put(0).Put(0).Put(Encoding.ASCII.GetBytes("inst0")));
            link = reply.GetUInt();
            reply.GetUInt();
            maxRecvSize = (int)reply.GetUInt();
        }

        // Sends the string as given, in pieces of at most maxRecvSize, with END on the last if SendEndEnabled.
        public void Write(string data)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(data);
            int offset = 0;
            do
            {
                int count = Math.Min(bytes.Length - offset, maxRecvSize);
                bool last = offset + count == bytes.Length;
                Device(11, "device_write", new Xdr().Put(link).Put((uint)timeout).Put((uint)timeout)
                    .Put(last && SendEndEnabled ? 8u : 0u).Put(bytes[offset..(offset + count)]));
                offset += count;
            } while (offset < bytes.Length);
        }

        // Reads until END, the termination character (when enabled) or DefaultBufferSize bytes.
        public byte[] ReadByteArray()
        {
            MemoryStream data = new MemoryStream();
            uint reason = 0;
            while ((reason & 6) == 0 && data.Length < DefaultBufferSize)
            {
                Xdr reply = Device(12, "device_read", new Xdr().Put(link).Put((uint)(DefaultBufferSize - data.Length))
                    .Put((uint)timeout).Put((uint)timeout).Put(TerminationCharacterEnabled ? 128u : 0u).Put(TerminationCharacter));
                reason = reply.GetUInt();
                data.Write(reply.GetOpaque());
            }
            return data.ToArray();
        }

        public string ReadString()
        {
            return Encoding.ASCII.GetString(ReadByteArray());
        }

        public string Query(string data)
        {
            Write(data);
            return ReadString();
        }

        public StatusByteFlags ReadStatusByte()
        {
            return (StatusByteFlags)Device(13, "device_readstb", new Xdr().Put(link).Put(0).Put((uint)timeout).Put((uint)timeout)).GetUInt();
        }

        public override void Dispose()
        {
            try
            {
                Device(23, "destroy_link", new Xdr().Put(link));
            }
            catch (VisaException)
            {
                // A link whose connection is lost went with it.
            }
            finally
            {
                client.Close();
            }
        }

        private TcpClient Connect(string host, int port)
        {
            TcpClient target = new TcpClient { SendTimeout = timeout, ReceiveTimeout = timeout };
            try
            {
                target.Connect(host, port);
            }
            catch (SocketException e)
            {
                target.Dispose();
                throw new VisaException("Cannot connect to " + host + ": " + e.Message);
            }
            return target;
        }

        private Xdr Call(TcpClient target, uint program, uint version, uint procedure, string name, Xdr arguments)
        {
            try
            {
                return Rpc.Call(target.GetStream(), ++xid, program, version, procedure, arguments);
            }
            // A stream that failed before leaves the socket unconnected, and GetStream then throws.
            catch (Exception e) when (e is IOException || e is InvalidOperationException)
            {
                throw new VisaException(name + " failed: " + e.Message);
            }
        }

        // A call on the core channel; a non-zero VXI-11 error code throws.
        private Xdr Device(uint procedure, string name, Xdr arguments)
        {
            Xdr reply = Call(client, Rpc.DeviceCore, 1, procedure, name, arguments);
            uint error = reply.GetUInt();
            if (error != 0)
            {
                throw new VisaException("VXI-11 error " + error + " in " + name);
            }
            return reply;
        }
    }
}
