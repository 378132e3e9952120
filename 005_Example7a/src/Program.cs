using System;
using System.IO;
using NationalInstruments.VisaNS;

namespace Example7a
{
    class Program
    {
        static void Main(string[] args)
        {
            string resourceString = "TCPIP0::10.0.1.196::INSTR";
            if (args.Length > 0) resourceString = args[0];

            MessageBasedSession mbSession = null;

            Session session = null;

            byte[] resultArr = null;

            //Synchronous call to query device information
            try
            {
                session = ResourceManager.GetLocalManager().Open(resourceString);

                // Cast the session returned by Open to be a MessageBasedSession.
                mbSession = (MessageBasedSession)session;

                //Configure the session for the proper settings
                mbSession.Timeout = 3000;
                mbSession.TerminationCharacter = (byte)'\n';
                // Binary image data can contain 0x0A, so a read must not stop at the newline
                // character.
                mbSession.TerminationCharacterEnabled = false;
                mbSession.SendEndEnabled = true;

                // By default the buffer size is 4096.  Let us increase this to handle data of 100K or larger
                mbSession.DefaultBufferSize = 600000;

                // Clear the status bits before sending the request, so that a stale error or
                // message bit cannot end the status wait early.
                testClear(mbSession);

                mbSession.Write("LANG LIGHT\n");

                // Set the image type
                mbSession.Write("BMPC;OBMP\n");
                
                // This is null when the instrument reported an error instead of sending data.
                resultArr = testStatus_ReadArbBinaryByte(mbSession);

                //Now we have the binary data, use a binary writer to create the image file
                if (resultArr != null)
                {
                    BinaryWriter bw = new BinaryWriter(File.Open("VS.bmp", FileMode.Create));
                    bw.Write(resultArr);
                    bw.Close();
                }

                mbSession.Write("RTL\n");
            }
            catch (VisaException viEx)
            {
                //handle any exceptions that may have occured during this process
                Console.WriteLine("Visa caught an error!!");
                Console.WriteLine(viEx.Message);
            }
            catch (Exception ex)
            {
                //handle any exceptions that may have occured during this process
                Console.WriteLine("Something didn't work!!");
                Console.WriteLine(ex.Message);
            }
            finally
            {
                // Explicitly dispose session
                session?.Dispose();
            }
        }

        //----------------------------------------------------------------------------------------------------
        // Device status monitoring function, polls the status byte synchronously
        //----------------------------------------------------------------------------------------------------
        private static byte[] testStatus_ReadArbBinaryByte(MessageBasedSession mbSession)
        {
            // These are bit masks for the status byte. The wait below ends on either bit.
            int ERRORSET = 0x4;
            int MAVSET = 0x10;
            byte[] _responseBytes = null;
            byte[] _resultBytes = null;
            string _response = null;

            //Synchronous read to monitor the status byte
            StatusByteFlags status = mbSession.ReadStatusByte();

            //Loop until either the error or the message available bits are set
            while (((int)status & (ERRORSET + MAVSET)) == 0)
            {
                // The status byte is polled every 10 ms and there is no upper limit on how long
                // this waits.
                System.Threading.Thread.Sleep(10);
                status = mbSession.ReadStatusByte();
            }

            // Now test and read any errors or data
            if (((int)status & ERRORSET) != 0)
            {
                //Read the error queue
                _response = mbSession.Query("OGE\n");
                // No image bytes are returned in this case, so the caller receives null.
                Console.WriteLine("Error Queue: " + _response);
            }
            else if (((int)status & MAVSET) != 0)
            {
                //read the response byte array
                _responseBytes = mbSession.ReadByteArray();

                //replace the arb headers 
                _resultBytes = arbToByte(_responseBytes);
            }

            //Clear the device
            mbSession.Write("*CLS\n");

            //return the data that was received
            return _resultBytes;
        }


        private static void testClear(MessageBasedSession mbSession)
        {
            mbSession.Write("*CLS\n");
        }


        private static byte[] arbToByte(byte[] responseBytes)
        {
            //setup the local variables used in this function
            int iCnt = 0;
            byte[] resultArr = null;

            //Check if we have an arb string
            if (responseBytes[iCnt++] == '#')
            {
                //Get the number of digits in the byte count
                string blockHeader = System.Text.Encoding.ASCII.GetString(responseBytes, iCnt++, 1);
                // A header digit of 0 makes numDigits zero, and the int.Parse below then
                // throws.
                int numDigits = int.Parse(blockHeader);

                //next get the ascii string length
                string asciiSize = System.Text.Encoding.ASCII.GetString(responseBytes, iCnt, numDigits);
                int numBytes = int.Parse(asciiSize);

                // Create the actual destination array
                resultArr = new byte[numBytes];
                // Skip past the length digits so iCnt points at the first data byte. For "#3120"
                // that is index 5.
                iCnt += numDigits;

                //Have the byte array, use a memory stream to put the byte stream into a binary reader
                MemoryStream memStream = new MemoryStream(responseBytes, iCnt, numBytes);
                BinaryReader brSource = new BinaryReader(memStream);

                for (int i = 0; i < numBytes; i++)
                {
                    resultArr[i] = brSource.ReadByte();
                }
            } //found '#'

            //return the result
            return resultArr;
        }
    }
}
