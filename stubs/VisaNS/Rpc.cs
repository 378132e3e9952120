// ONC RPC (RFC 5531) over TCP with record marking, and XDR (RFC 4506) encoding, as VXI-11 uses them.
// stubs/VisaNS calls with it; stubs/VnaSim compiles this same file to answer.
using System.Buffers.Binary;
using System.IO;

namespace NationalInstruments.VisaNS
{
    // Writes XDR items into a new record, or reads them from a received one.
    internal class Xdr
    {
        private readonly MemoryStream stream;

        public Xdr()
        {
            stream = new MemoryStream();
        }

        public Xdr(byte[] record)
        {
            stream = new MemoryStream(record);
        }

        public Xdr Put(uint value)
        {
            byte[] bytes = new byte[4];
            BinaryPrimitives.WriteUInt32BigEndian(bytes, value);
            stream.Write(bytes);
            return this;
        }

        // Variable-length opaque data: its length, then the bytes padded to a multiple of four.
        public Xdr Put(byte[] data)
        {
            Put((uint)data.Length);
            stream.Write(data);
            stream.Write(new byte[(4 - data.Length % 4) % 4]);
            return this;
        }

        public uint GetUInt()
        {
            return BinaryPrimitives.ReadUInt32BigEndian(Take(4));
        }

        public byte[] GetOpaque()
        {
            byte[] data = Take((int)GetUInt());
            Take((4 - data.Length % 4) % 4);
            return data;
        }

        private byte[] Take(int count)
        {
            byte[] bytes = new byte[count];
            stream.ReadExactly(bytes);
            return bytes;
        }

        public byte[] ToArray()
        {
            return stream.ToArray();
        }
    }

    internal static class Rpc
    {
        public const uint PortMapper = 100000;
        public const uint DeviceCore = 0x0607AF;

        // Sends the parts as one record in a single fragment.
        public static void Send(Stream stream, params Xdr[] parts)
        {
            MemoryStream record = new MemoryStream();
            record.Write(new byte[4]);
            foreach (Xdr part in parts)
            {
                record.Write(part.ToArray());
            }
            byte[] bytes = record.ToArray();
            BinaryPrimitives.WriteUInt32BigEndian(bytes, 0x80000000u | (uint)(bytes.Length - 4));
            stream.Write(bytes);
        }

        // Reads fragments up to the one marked last.
        public static Xdr Receive(Stream stream)
        {
            MemoryStream record = new MemoryStream();
            byte[] mark = new byte[4];
            do
            {
                stream.ReadExactly(mark);
                byte[] fragment = new byte[BinaryPrimitives.ReadUInt32BigEndian(mark) & 0x7FFFFFFF];
                stream.ReadExactly(fragment);
                record.Write(fragment);
            } while ((mark[0] & 0x80) == 0);
            return new Xdr(record.ToArray());
        }

        // Makes a call with no credentials and returns its results; throws IOException unless it was accepted.
        public static Xdr Call(Stream stream, uint xid, uint program, uint version, uint procedure, Xdr arguments)
        {
            Send(stream, new Xdr().Put(xid).Put(0).Put(2).Put(program).Put(version).Put(procedure).Put(0).Put(0).Put(0).Put(0), arguments);
            Xdr reply = Receive(stream);
            if (reply.GetUInt() != xid || reply.GetUInt() != 1 || reply.GetUInt() != 0)
            {
                throw new IOException("RPC reply was not accepted");
            }
            reply.GetUInt();
            reply.GetOpaque();
            uint status = reply.GetUInt();
            if (status != 0)
            {
                throw new IOException("RPC call failed with accept status " + status);
            }
            return reply;
        }

        // Reads a call's header and returns its xid, program, version and procedure; the arguments follow.
        public static uint[] ReadCall(Xdr call)
        {
            uint xid = call.GetUInt();
            call.GetUInt();
            call.GetUInt();
            uint[] header = { xid, call.GetUInt(), call.GetUInt(), call.GetUInt() };
            call.GetUInt();
            call.GetOpaque();
            call.GetUInt();
            call.GetOpaque();
            return header;
        }

        // The header of an accepted, successful reply; the results follow.
        public static Xdr Reply(uint xid)
        {
            return new Xdr().Put(xid).Put(1).Put(0).Put(0).Put(0).Put(0);
        }
    }
}
