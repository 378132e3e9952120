/*
 * Opens a VISA message-based session to an instrument, clears its status, sends commands and waits
 * on the status byte for either an error or a reply. testStatus_Read polls until one of two masked
 * bits is set, then prints the queried error text or reads the reply, and clears status again.
 * Main writes any non-null reply to List.txt, one line per newline-separated piece, then sends a
 * final command. The session is disposed whether or not any step throws.
 */
using NationalInstruments.VisaNS;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace Example3
{
    class Program
    {
        static void Main(string[] args)
        {
            string resourceName = "TCPIP0::10.0.1.196::INSTR";
            // The first command-line argument, if present, replaces the default resource string.
            if (args.Length > 0) resourceName = args[0];
            MessageBasedSession mbSession = null;
            Session session = null;
            string str = null;
            string[] subs = null;

            try
            {
                session = ResourceManager.GetLocalManager().Open(resourceName);
                mbSession = (MessageBasedSession)session;
                // A read or query that runs past this timeout fails with a VisaException, which
                // the first catch reports.
                mbSession.Timeout = 1000;
                mbSession.TerminationCharacter = (byte)'\n';
                // Reads do not stop at '\n', so a multi-line reply like the listing can come back
                // from one ReadString call.
                mbSession.TerminationCharacterEnabled = false;
                mbSession.SendEndEnabled = true;

                mbSession.DefaultBufferSize = 50000;

                testClear(mbSession);
                mbSession.Write("LANG NATIVE\n");
                mbSession.Write("LIST\n");

                str = testStatus_Read(mbSession);

                // str is null after an error reply, and no listing is written then.
                if (str != null)
                {
                    subs = str.Split('\n');
                    StreamWriter sw = new StreamWriter("List.txt");
                    foreach (string line in subs)
                    {
                        sw.WriteLine(line);
                    }
                    sw.Close();
                }

                mbSession.Write("RTL\n");
            }
            catch (VisaException visaException)
            {
                Console.WriteLine("Visa caught an error!!");
                Console.WriteLine(visaException.Message);
            }
            catch (Exception exp)
            {
                Console.WriteLine("Something didn't work!!");
                Console.WriteLine(exp.Message);
            }
            finally
            {
                // The null-conditional is needed because Open can throw before session is
                // assigned.
                session?.Dispose();
            }
            keepConsoleUp();
        }

        static void testClear(MessageBasedSession mbSession)
        {
            mbSession.Write("*CLS\n");
        }
        static void keepConsoleUp()
        {
            Console.WriteLine("");
            Console.WriteLine("Enter to Continue");
            Console.ReadLine();
        }
        static string testStatus_Read(MessageBasedSession mbSession)
        {
            int ERR = 4;
            int MAV = 16;

            StatusByteFlags stbReadByte = mbSession.ReadStatusByte();
            string response = null;
            string err = null;
            // This loop has no upper bound and sleeps 10 ms per pass while neither bit is set; a
            // status byte of 20 holds both bits (4 + 16).
            while (((int)stbReadByte & (ERR + MAV)) == 0)
            {
                Thread.Sleep(10);
                stbReadByte = mbSession.ReadStatusByte();
            }
            // The ERR bit is tested first, so if both bits are set the error path wins and no
            // reply is read.
            if (((int)stbReadByte & ERR) != 0)
            {
                err = mbSession.Query("OGE\n");
                Console.WriteLine("Error Queue: " + err);
            }
            else if (((int)stbReadByte & MAV) != 0)
            {
                response = mbSession.ReadString();
            }
            // Status is cleared on both paths, so the next poll starts from a fresh status byte.
            mbSession.Write("*CLS\n");

            // This is null whenever the ERR path was taken, so only the MAV path returns reply
            // text.
            return response;
        }
    }
}
