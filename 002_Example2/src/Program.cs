/*
 * Sends a fixed sequence of commands to one instrument over a VISA message-based session and
 * prints what comes back. Main opens the session, clears status, then pairs each command with
 * either testStatus_Read (query commands that produce a reply) or testStatus (commands with no
 * reply). Both helpers inspect the instrument's status byte, print either the reply, the error
 * queue or "OK", and finish by sending *CLS. The session is disposed in finally, and the console
 * waits for Enter whether or not an error occurred.
 */
using System;
using System.Collections.Generic;
using NationalInstruments.VisaNS;
using System.Threading;

namespace Example2
{
    class Program
    {
        static void Main(string[] args)
        {
            string resource = "TCPIP0::10.0.1.196::INSTR";
            // An optional first command-line argument replaces the default VISA resource string.
            if (args.Length > 0) resource = args[0];
            MessageBasedSession mbSession = null;
            Session mySession = null;

            try
            {

                ResourceManager resourceManager =  ResourceManager.GetLocalManager();
                mySession = resourceManager.Open(resource);
                // If the resource is not message-based this cast throws, and the general catch
                // below reports it.
                mbSession = (MessageBasedSession ) mySession;
                mbSession.Timeout = 1000;
                mbSession.TerminationCharacter = 10;
                // Reads therefore end on the END indicator rather than on the line-feed character
                // 10 set above.
                mbSession.TerminationCharacterEnabled = false;
                mbSession.SendEndEnabled = true;

                testClear(mbSession);
                mbSession.Write("LANG NATIVE");

                mbSession.Write("*IDN?");
                Console.WriteLine("Response to *IDN?:");
                testStatus_Read(mbSession);

                mbSession.Write("OID");
                Console.WriteLine("Response to OID:");
                testStatus_Read(mbSession);

                mbSession.Write("*OPT?");
                Console.WriteLine("Response to *OPT?:");
                testStatus_Read(mbSession);
                
                mbSession.Write("ABC");
                Console.WriteLine("Test ABC:");
                testStatus(mbSession);

                mbSession.Write("CH3");
                Console.WriteLine("Test CH3:");
                testStatus(mbSession);
                
                mbSession.Write("RTL\n"); //return to local
            }
            catch (VisaException visaEx)
            {
                Console.WriteLine("Visa caught an error!!");
                Console.WriteLine(visaEx.Message);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Something didn't work!!");
                Console.WriteLine(ex.Message);
            }
            finally
            {
                // mySession stays null if Open threw, so the null-conditional skips disposal in
                // that case.
                mySession?.Dispose();
            }

            

            keepConsoleUp();


        } //end method Main

        static void testClear(MessageBasedSession mbSession)
        {
            mbSession.Write("*CLS\n");  //send a terminating chracter!!!!
        }//end method testClear

        static void testStatus_Read(MessageBasedSession mbSession)
        {
            // Masks for bit 2 (0x04) and bit 4 (0x10) of the status byte.
            int ERR = 0x04;
            int MAV = 0x10;
            StatusByteFlags status = mbSession.ReadStatusByte();
            String queryResults = null;

            // Polls every 10 ms until at least one of the two bits is set; there is no iteration
            // limit.
            while (((int)status & (ERR | MAV)) == 0)
            {
                System.Threading.Thread.Sleep(10);
                status = mbSession.ReadStatusByte();
            }

            // ERR is tested first, so a status of 0x14 (both bits) prints the error queue and
            // leaves the reply unread.
            if (((int)status & ERR) != 0)
            {
                queryResults = mbSession.Query("OGE\n"); 
                Console.WriteLine("Error Queue: " + queryResults);
            }
            else
            {
                if (((int)status & MAV) != 0)
                {
                    queryResults = mbSession.ReadString();
                    Console.WriteLine(queryResults);
                }
            }

            // Clearing here keeps stale bits from satisfying the next call's polling loop.
            mbSession.Write("*CLS\n"); //clear the instrument status byte
        }//end method testStatus_Read

        static void testStatus(MessageBasedSession mbSession)
        {
            int ERR = 0x04;
            
            // No reply is expected, so a fixed 50 ms pause replaces polling before the single
            // status read.
            System.Threading.Thread.Sleep(50);
            StatusByteFlags status = mbSession.ReadStatusByte();
            String queryResults = null;

            if (((int)status & ERR) != 0)
            {
                queryResults = mbSession.Query("OGE\n"); 
                Console.WriteLine("Error Queue: " + queryResults);
            }
            else
            {
                Console.WriteLine("OK");
            }

            mbSession.Write("*CLS\n"); //clear the instrument status byte
        }//end method testStatus

       static void keepConsoleUp()
        {
            Console.WriteLine("");
            Console.WriteLine("Enter to Continue");
            // Blocks until Enter, and runs after the catch and finally blocks.
            Console.ReadLine();
        }//end method keepConsoleUp

    }//end class Program
}
