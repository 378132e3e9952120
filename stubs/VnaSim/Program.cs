// A plain stand-in for the vector network analyser that the six examples drive; it is not the
// instrument. It serves the portmapper and the VXI-11 core channel on one address and answers only
// the commands the examples send, with sweeps of a simple RC low-pass model.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using NationalInstruments.VisaNS;

namespace VnaSim
{
    class Program
    {
        static readonly List<byte> input = new List<byte>();
        static readonly List<byte> output = new List<byte>();
        static readonly List<string> errors = new List<string>();
        static readonly bool[] smith = new bool[5];
        static readonly double[][] sweeps = new double[5][];
        static int channel = 1;
        static int points = 51;
        static bool light, binary, lsb, colour;

        static readonly Dictionary<string, Action<string>> commands = new Dictionary<string, Action<string>>(StringComparer.OrdinalIgnoreCase)
        {
            ["*IDN?"] = arg => Reply("VnaSim,VNA stand-in,000001,1.0\n"),
            ["OID"] = arg => Reply("VNA stand-in 1.0\n"),
            ["*OPT?"] = arg => Reply("NONE\n"),
            ["*CLS"] = arg => errors.Clear(),
            ["RTL"] = arg => { },
            ["WFS"] = arg => { },
            ["HLD"] = arg => { },
            ["LANG"] = arg => light = arg.Equals("LIGHT", StringComparison.OrdinalIgnoreCase),
            [":SENSE:SWEEP:POINTS"] = arg => points = int.Parse(arg),
            ["CH1"] = arg => channel = 1,
            ["CH2"] = arg => channel = 2,
            ["CH3"] = arg => channel = 3,
            ["CH4"] = arg => channel = 4,
            ["SMI"] = arg => smith[channel] = true,
            ["MPH"] = arg => smith[channel] = false,
            ["TRS"] = arg => sweeps[channel] = Sweep(),
            ["FMA"] = arg => binary = false,
            ["FMB"] = arg => binary = true,
            ["LSB"] = arg => lsb = true,
            ["OFD"] = arg => Block(binary ? Trace().SelectMany(Bytes).ToArray() : Encoding.ASCII.GetBytes(
                string.Join(light ? "," : "\n", Trace().Select(value => value.ToString("E6", CultureInfo.InvariantCulture))))),
            ["BMPC"] = arg => colour = true,
            ["OBMP"] = arg => Block(Bitmap()),
            ["LIST"] = arg => Reply(string.Concat(commands.Keys.Select(name => name + "\n"))),
            ["OGE"] = arg =>
            {
                Reply((errors.Count == 0 ? "no error" : string.Join("; ", errors)) + "\n");
                errors.Clear();
            }
        };

        static void Main(string[] args)
        {
            IPAddress address = IPAddress.Parse(args.Length > 0 ? args[0] : "127.0.0.1");
            // Any further arguments name commands this instrument lacks, as one without that option would.
            for (int i = 1; i < args.Length; i++)
            {
                commands.Remove(args[i]);
            }
            TcpListener portMapper = new TcpListener(address, 111);
            TcpListener core = new TcpListener(address, 0);
            portMapper.Start();
            core.Start();
            uint corePort = (uint)((IPEndPoint)core.LocalEndpoint).Port;
            Console.WriteLine("VnaSim listening on " + address + ": portmapper on port 111, VXI-11 core channel on port " + corePort);
            // GETPORT (3) of the core program, version 1, over TCP (6) gives the core port.
            new Thread(() => Serve(portMapper, (procedure, call) => new Xdr().Put(procedure == 3 && call.GetUInt() == Rpc.DeviceCore
                && call.GetUInt() == 1 && call.GetUInt() == 6 ? corePort : 0))) { IsBackground = true }.Start();
            Serve(core, Core);
        }

        // Serves one connection after another, each until its client closes it.
        static void Serve(TcpListener listener, Func<uint, Xdr, Xdr> procedures)
        {
            while (true)
            {
                using TcpClient client = listener.AcceptTcpClient();
                try
                {
                    while (true)
                    {
                        Xdr call = Rpc.Receive(client.GetStream());
                        uint[] header = Rpc.ReadCall(call);
                        Rpc.Send(client.GetStream(), Rpc.Reply(header[0]), procedures(header[3], call));
                    }
                }
                catch (IOException)
                {
                }
            }
        }

        static Xdr Core(uint procedure, Xdr call)
        {
            Xdr reply = new Xdr();
            switch (procedure)
            {
                case 10: // create_link: error, link, abort port, maxRecvSize
                    return reply.Put(0).Put(1).Put(0).Put(4096);
                case 11: // device_write: gathers bytes until a write with END (8), then runs the message
                    call.GetUInt();
                    call.GetUInt();
                    call.GetUInt();
                    uint flags = call.GetUInt();
                    byte[] data = call.GetOpaque();
                    input.AddRange(data);
                    if ((flags & 8) != 0)
                    {
                        Run(Encoding.ASCII.GetString(input.ToArray()));
                        input.Clear();
                    }
                    return reply.Put(0).Put((uint)data.Length);
                case 12: // device_read: at most requestSize bytes, END (4) on the reply that empties the output
                    call.GetUInt();
                    if (output.Count == 0)
                    {
                        return reply.Put(15);
                    }
                    int count = Math.Min((int)call.GetUInt(), output.Count);
                    byte[] chunk = output.GetRange(0, count).ToArray();
                    output.RemoveRange(0, count);
                    return reply.Put(0).Put(output.Count == 0 ? 4u : 1u).Put(chunk);
                case 13: // device_readstb: 0x10 while output waits, 0x04 while the error queue is not empty
                    return reply.Put(0).Put((output.Count > 0 ? 0x10u : 0) | (errors.Count > 0 ? 0x04u : 0));
                default: // destroy_link (23)
                    return reply.Put(0);
            }
        }

        // Commands are separated by ';' or line feeds; a command's argument follows its name after a space.
        static void Run(string message)
        {
            foreach (string command in message.Split(';', '\n'))
            {
                string[] words = command.Trim().Split(' ', 2);
                if (words[0].Length == 0)
                {
                    continue;
                }
                if (commands.TryGetValue(words[0], out Action<string> action))
                {
                    action(words.Length > 1 ? words[1].Trim() : "");
                }
                else
                {
                    errors.Add("undefined command " + words[0]);
                }
            }
        }

        static void Reply(string text)
        {
            output.AddRange(Encoding.ASCII.GetBytes(text));
        }

        // An IEEE 488.2 definite-length block: #, the count of length digits, the length, the data.
        static void Block(byte[] data)
        {
            string length = data.Length.ToString();
            Reply("#" + length.Length + length);
            output.AddRange(data);
        }

        static byte[] Bytes(double value)
        {
            byte[] bytes = new byte[8];
            if (lsb)
            {
                BinaryPrimitives.WriteDoubleLittleEndian(bytes, value);
            }
            else
            {
                BinaryPrimitives.WriteDoubleBigEndian(bytes, value);
            }
            return bytes;
        }

        // The active channel's last sweep, or a new one if it has none.
        static double[] Trace()
        {
            return sweeps[channel] ?? Sweep();
        }

        // An RC low-pass with its corner at 1 GHz, swept from 10 MHz to 6 GHz: two values a point,
        // real and imaginary on a Smith chart, else magnitude in dB and phase in degrees.
        static double[] Sweep()
        {
            double[] values = new double[2 * points];
            for (int i = 0; i < points; i++)
            {
                double x = 0.01 + i * 5.99 / Math.Max(points - 1, 1); // GHz, so also the ratio to the corner
                values[2 * i] = smith[channel] ? 1 / (1 + x * x) : -10 * Math.Log10(1 + x * x);
                values[2 * i + 1] = smith[channel] ? -x / (1 + x * x) : -Math.Atan(x) * 180 / Math.PI;
            }
            return values;
        }

        // The screen: a 320 x 240, 24-bit bitmap, white, with the first value of each point of the
        // active channel drawn across it, blue after BMPC, else black.
        static byte[] Bitmap()
        {
            const int width = 320, height = 240;
            double[] values = Trace();
            int n = values.Length / 2;
            double min = double.MaxValue, max = double.MinValue;
            for (int i = 0; i < n; i++)
            {
                min = Math.Min(min, values[2 * i]);
                max = Math.Max(max, values[2 * i]);
            }
            byte[] pixels = new byte[width * height * 3];
            Array.Fill(pixels, (byte)255);
            int last = -1;
            for (int x = 0; x < width; x++)
            {
                double t = x * (n - 1.0) / (width - 1);
                int i = (int)t;
                double y = i + 1 < n ? values[2 * i] + (t - i) * (values[2 * i + 2] - values[2 * i]) : values[2 * i];
                int row = 10 + (int)((y - min) / (max - min + 1e-12) * (height - 21));
                for (int r = Math.Min(row, last < 0 ? row : last); r <= Math.Max(row, last); r++)
                {
                    int pixel = (r * width + x) * 3;
                    pixels[pixel] = (byte)(colour ? 255 : 0);
                    pixels[pixel + 1] = 0;
                    pixels[pixel + 2] = 0;
                }
                last = row;
            }
            MemoryStream bitmap = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(bitmap);
            writer.Write("BM"u8);
            writer.Write(54 + pixels.Length);
            writer.Write(0);
            writer.Write(54);
            writer.Write(40);
            writer.Write(width);
            writer.Write(height);
            writer.Write((short)1);
            writer.Write((short)24);
            writer.Write(new byte[24]);
            writer.Write(pixels);
            return bitmap.ToArray();
        }
    }
}
