/*
 * Opens a VISA message-based session to an instrument and sends one command sequence. It reads the
 * reply, switches language with LANG, sends a second query and writes both replies to OFD.txt.
 * Each reply goes through testStatus_ReadArb, which polls the status byte until the error or data
 * bit is set. It then reads the reply, strips the block header with stripHeader, and sends *CLS so
 * the next poll starts clean. A null from that path marks an error reply and suppresses the output
 * file, and finally disposes the session on every path.
 */
namespace Example4
{
    using System;
    using System.IO;
    using System.Text;
    using System.Threading;
    using NationalInstruments.VisaNS;

    internal class Program
    {
        #region Methods
        private static void Main(string[] args)
        {
            string resourceName = @"TCPIP0::10.0.1.196::INSTR";
            // The first command-line argument, when given, replaces the default VISA resource
            // string.
            if (args.Length > 0) resourceName = args[0];
            MessageBasedSession mbSession = null;
            Session session = null;
            string nativeBuffer = null;
            string lightningBuffer = null;
            string[] nativeData = null;
            string[] lightningData = null;
            try
            {
                session = ResourceManager.GetLocalManager().Open(resourceName);
                // The cast throws if the resource is not message-based; the general catch below
                // reports it, and finally still disposes the session.
                mbSession = (MessageBasedSession)session;

                mbSession.Timeout = 1000;
                mbSession.TerminationCharacter = 0xA;
                // With termination-character detection off, reads end on the END indicator rather
                // than on the newline byte.
                mbSession.TerminationCharacterEnabled = false;
                mbSession.SendEndEnabled = true;
                mbSession.DefaultBufferSize = 5000;

                testClear(mbSession);

                mbSession.Write("LANG NATIVE\n");
                mbSession.Write(":SENSE:SWEEP:POINTS 5\n");
                mbSession.Write("CH1;SMI;\n");
                mbSession.Write("TRS;WFS;HLD\n");
                mbSession.Write("FMA;OFD\n");
                nativeBuffer = testStatus_ReadArb(mbSession);

                // Native replies are split on newlines, while the later reply is split on commas;
                // the null-conditional keeps a null reply as null instead of throwing.
                nativeData = nativeBuffer?.Split('\n');

                mbSession.Write("LANG LIGHT\n");
                mbSession.Write("FMA;OFD\n");
                lightningBuffer = testStatus_ReadArb(mbSession);

                lightningData = lightningBuffer?.Split(',');

                // After an error reply in either language there are no results to write.
                if (nativeData != null && lightningData != null)
                {
                    StreamWriter outputFile = new StreamWriter("OFD.txt");
                    outputFile.WriteLine("Native Results");
                    foreach (string s in nativeData)
                    {
                        outputFile.WriteLine(s);
                    }
                    outputFile.WriteLine("Lightning Results");
                    foreach (string s in lightningData)
                    {
                        outputFile.WriteLine(s);
                    }
                    outputFile.Close();
                }

                mbSession.Write("RTL\n");
            }
            catch (VisaException VisaExcep)
            {
                Console.WriteLine("Visa caught an error!!");
                Console.WriteLine(VisaExcep.Message);
            }
            catch (Exception excep)
            {
                Console.WriteLine("Something didn't work!!");
                Console.WriteLine(excep.Message);
            }
            finally
            {
                session?.Dispose();
            }
        }

        private static void testClear(MessageBasedSession mbSession)
        {
            mbSession.Write("*CLS\n");
        }

        private static string testStatus_ReadArb(MessageBasedSession mbSession)
        {
            int errMask = 4;
            int mavMask = 0x10;
            string responseString = null;
            string strippedString = null;
            string queryOutput = null;
            StatusByteFlags statusByte;

            statusByte = mbSession.ReadStatusByte();

            // Polls every 10 ms until the error bit (4) or the message-available bit (0x10) is
            // set.
            while (((int)statusByte & (errMask | mavMask)) == 0)
            {
                Thread.Sleep(10);
                statusByte = mbSession.ReadStatusByte();
            }

            // Error takes precedence over data: if both bits are set the response is left unread
            // and null is returned.
            if (((int)statusByte & errMask) != 0)
            {
                queryOutput = mbSession.Query("OGE\n");
                Console.WriteLine("Error Queue: " + queryOutput);
            }
            else
            {
                if (((int)statusByte & mavMask) != 0)
                {
                    responseString = mbSession.ReadString();

                    strippedString = stripHeader(responseString);
                }
            }
            // Clears status after either branch so the next call waits for fresh status rather
            // than seeing the bits from this reply.
            mbSession.Write("*CLS\n");

            return strippedString;
        }

        private static string stripHeader(string responseString)
        {
            int index = 0;
            string strippedString = null;

            // Parses a definite-length block: '#', one digit giving how many length digits follow,
            // those digits, then the data. For "#15hello", headerLength is 1, the length digits
            // are "5", index ends at 3 and "hello" is returned. A reply not starting with '#'
            // yields null, and an empty reply throws IndexOutOfRangeException.
            if (responseString[index++] == '#')
            {
                StringBuilder sbHeaderLength = new StringBuilder(responseString, index++, 1, 1);
                int headerLength = int.Parse(sbHeaderLength.ToString());
                StringBuilder sbNumData = new StringBuilder(responseString, index, headerLength, headerLength);
                int numData = int.Parse(sbNumData.ToString());
                index = index + headerLength;
                strippedString = responseString.Substring(index);
            }
            return strippedString;
        }
        #endregion
    }
}
