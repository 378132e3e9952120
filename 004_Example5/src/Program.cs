/*
 * Opens a VISA message-based session to an instrument, sends command strings that set up an
 * eight-point sweep and request binary output, then polls the status byte until an error bit or a
 * sweep-complete bit appears. Main owns the session and disposes it in finally.
 * testStatus_ReadArbBinaryDouble does the waiting and reading, and arbToDouble turns the
 * '#'-prefixed block into doubles, which Main writes one per line to OFD.txt. Status is cleared
 * with *CLS before the commands and again after the read, so bits left from an earlier run cannot
 * end the wait early.
 */
using System;
using System.IO;
using NationalInstruments.VisaNS;

namespace Example5
{
    class Program
    {
        static void Main(string[] args)
        {
            // Retrieves native mag-phase data for an eight point sweep and writes them to a file
            string instrumentAddress = "TCPIP0::10.0.1.196::INSTR";
            // The first command-line argument, when given, replaces the default VISA resource
            // string.
            if (args.Length > 0) instrumentAddress = args[0];
            MessageBasedSession mbSession = null;
            Session session = null;
            double[] magPhase = null;
            try
            {
                session = ResourceManager.GetLocalManager().Open(instrumentAddress);
                // If the resource is not message-based, this cast throws InvalidCastException,
                // which the general catch below reports.
                mbSession = (MessageBasedSession)session;
                mbSession.Timeout = 1000;
                mbSession.TerminationCharacter = (byte)'\n';
                // With termination-character reads off, a read ends on the END signal or a full
                // buffer, so newline bytes inside the binary data do not cut the block short.
                mbSession.TerminationCharacterEnabled = false;
                mbSession.SendEndEnabled = true;
                // A 5000-byte read buffer is room for the eight-point block and its header.
                mbSession.DefaultBufferSize = 5000;
                testClear(mbSession);
                mbSession.Write("LANG NATIVE\n");
                mbSession.Write("CH2;MPH;\n");
                mbSession.Write(":SENSE:SWEEP:POINTS 8\n");
                mbSession.Write("TRS;WFS;HLD\n");
                mbSession.Write("LSB;FMB;OFD\n");
                magPhase = testStatus_ReadArbBinaryDouble(mbSession);
                // magPhase is null after an error reply, and no file is written then.
                if (magPhase != null)
                {
                    StreamWriter sw = new StreamWriter("OFD.txt");
                    sw.WriteLine("Native Results (Mag-Phase)");
                    foreach(double result in magPhase)
                        sw.WriteLine(result);
                    sw.Close();
                }
                mbSession.Write("RTL\n");
            }
            catch (VisaException visaException)
            {
                Console.WriteLine("Visa caught an error!!");
                Console.WriteLine(visaException.Message);
            }
            catch (System.Exception exception)
            {
                Console.WriteLine("Something didn't work!!");
                Console.WriteLine(exception.Message);
            }
            finally
            {
                session?.Dispose();
            }
        }

        // Waits until ready status, then reads any error data or sweep results
        private static double[] testStatus_ReadArbBinaryDouble(MessageBasedSession mbSession)
        {
            int errorMask = 4;      // 3rd bit, 00000100, error in queue
            int sweepMask = 16;     // 5th bit, 00010000, sweep complete
            byte[] arbData = null;
            double[] doubleData = null;
            string errCode = null;

            StatusByteFlags statusByte = mbSession.ReadStatusByte();
            // Each pass sleeps 10 ms, and the loop has no count limit, so it ends only when one of
            // the two bits appears.
            while (((int)statusByte & (errorMask + sweepMask)) == 0)
            {
                System.Threading.Thread.Sleep(10);
                statusByte = mbSession.ReadStatusByte();
            }
            // The error bit is tested first, so when both bits are set the error queue is read and
            // doubleData stays null.
            if (((int)statusByte & errorMask) != 0)
            {
                errCode = mbSession.Query("OGE\n");
                Console.WriteLine("Error Queue: " + errCode);
            }
            else if (((int)statusByte & sweepMask) != 0)
            {
                arbData = mbSession.ReadByteArray();
                doubleData = arbToDouble(arbData);
            }
            mbSession.Write("*CLS\n");
            return doubleData;
        }

        // Clears status registers
        private static void testClear(MessageBasedSession mbSession)
        {
            mbSession.Write("*CLS\n");
        }

        // Extracts data from returned arbitrary format response
        private static double[] arbToDouble(byte[] responseBytes)
        {
            int responseIndex = 0;
            double[] valueList = null;
            // A reply that does not start with '#' returns null. For example, '#264' followed by
            // 64 bytes gives numDigits 2, numBytes 64 and count 8.
            if (responseBytes[responseIndex++] == '#')
            {
                string digitString = System.Text.Encoding.ASCII.GetString(responseBytes, responseIndex++, 1);
                int numDigits = int.Parse(digitString);
                string lengthString = System.Text.Encoding.ASCII.GetString(responseBytes, responseIndex, numDigits);
                int numBytes = int.Parse(lengthString);
                // Integer division drops any trailing bytes that do not fill a whole double.
                int count = numBytes / sizeof(double);
                valueList = new double[count];
                responseIndex += numDigits;

                MemoryStream ms = new MemoryStream(responseBytes, responseIndex, numBytes);
                BinaryReader br = new BinaryReader(ms);
                for (int i = 0; i < count; i++)
                {
                    // ReadDouble decodes each eight bytes as a little-endian IEEE 754 double.
                    valueList[i] = br.ReadDouble();
                }
            }
            return valueList;
        }
    }
}
