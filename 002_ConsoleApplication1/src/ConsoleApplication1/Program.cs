using System;
using System.Text;
using MiVisa;

namespace ConsoleApplication1
{
    class Program
    {
        static void Main(string[] args)
        {
            StringBuilder buf = new StringBuilder(1000);
            ViStatus status;

            ViSession defaultRM;
            status = Visa.GetDefaultRM(out defaultRM);

            Console.Out.WriteLine("Enter PLS-06 serial number: ");
            ViSession pls;
            string serial = Console.In.ReadLine();
            // The serial number typed by the user becomes part of the USB resource string; an
            // exclusive lock keeps other sessions off the sensor, and the open waits up to 5000 ms
            // for it.
            status = Visa.Open(defaultRM, String.Format("USB0::0x2b70::0x0020::{0}::0::INSTR", serial), ViAccessMode.VI_EXCLUSIVE_LOCK, 5000, out pls);
            if (status != ViStatus.VI_SUCCESS)
            {
                Visa.StatusDesc(defaultRM, status, buf);
                Console.Out.WriteLine("viOpen: " + buf);

                Console.ReadKey();
                return;
            }
            // Reads and writes after this time out after 3000 ms.
            status = Visa.SetAttribute(pls, ViAttr.VI_ATTR_TMO_VALUE, 3000);

            // Clear the status and error queue
            status = Visa.Printf(pls, "*CLS\n");
            // Reset the device
            status = Visa.Printf(pls, "*RST\n");

            // Ask the identification string
            status = Visa.Queryf(pls, "*IDN?\n", "%T", buf);
            // The StringBuilder is reused for every text reply, so it holds only the latest
            // answer.
            Console.Out.WriteLine("IDN: " + buf);

            // Set detector function to Sample
            status = Visa.Printf(pls, "SENSe:DETector:FUNCtion SAMPLe\n");

            // Set frequency to 50 MHz
            status = Visa.Printf(pls, "SENSe:FREQuency 50 MHz\n");

            // Set resolution to "High"
            status = Visa.Printf(pls, "SENSe:TRACe:RESolution HRESolution\n");

            // Use the internal trigger
            status = Visa.Printf(pls, "TRIGger:SEQuence:SOURce INTernal\n");

            // Set internal trigger level to -62.4 dBm
            status = Visa.Printf(pls, "TRIGger:SEQuence:LEVel -62.4\n");

            // Configure to acquire measurements continuously
            status = Visa.Printf(pls, "INIT:CONTinuous ON\n");

            // Time between measurements
            status = Visa.Printf(pls, "SENSe:TRACe:TIME 0.001\n");

            // Only the status of the last configuration write is checked; if that failed, the
            // reads below still run and will likely time out.
            if (status == ViStatus.VI_SUCCESS)
            {
                // Request the high-resolution trace data
                status = Visa.Printf(pls, "TRACe:DATA? HRES\n");
            }

            byte[] rspBuffer = new byte[2];
            uint rspBytesRead = 0;

            // block header, '#' followed by the number of size digits
            status = Visa.Read(pls, rspBuffer, 2, out rspBytesRead);
            // Returning here leaves both sessions open and skips the exit prompt.
            if (status < 0)
            {
                return;
            }

            // Figure out size of response block from first digit after '#'
            uint count = Convert.ToUInt32(Encoding.ASCII.GetString(rspBuffer, 1, 1));
            // A zero digit marks an indefinite-length block, which this reader does not handle, so
            // it stops here.
            if (count == 0)
            {
                return;
            }

            // block header, data size as decimal digits
            rspBuffer = new byte[count];
            status = Visa.Read(pls, rspBuffer, count, out rspBytesRead);
            if (status < 0)
            {
                return;
            }
            // For example a header of "#3400" gives count 3 and then size 400, meaning 400 data
            // bytes follow.
            uint size = Convert.ToUInt32(Encoding.ASCII.GetString(rspBuffer, 0, (int)count));
            if (size == 0)
            {
                return;
            }

            // Read trace data, total of size+1 bytes
            rspBuffer = new byte[size + 1];
            // The extra byte past the data is the message terminator, read so it does not stay in
            // the buffer ahead of the FETCh? reply.
            status = Visa.Read(pls, rspBuffer, size + 1, out rspBytesRead);
            if (status < 0)
            {
                return;
            }

            // Trace is divided to blocks of 32-bits, which equals size/4 blocks
            int blocks = (int)size / 4;
            // Trace values
            float[] trace = new float[size];
            // Go through all 32-bits pieces of data
            for (int k = 0; k < blocks; k++)
            {
                // A chunk that fails to convert prints a message and the loop moves on to the next
                // 32-bit value.
                try
                {
                    // Extract one piece of trace data, convert it from IEEE754 to float
                    byte[] chunk = new byte[4];
                    // Data arrives in big-endian byte order
                    for (int j = 0; j < 4; j++)
                        chunk[3 - j] = rspBuffer[4 * k + j];
                    // Finally we have trace data in dBm
                    trace[k] = BitConverter.ToSingle(chunk, 0);
                    Console.Out.Write(trace[k] + " ");
                }
                catch
                {
                    Console.Out.WriteLine("Incorrect data");
                }
            }

            Console.Out.Write("\nResult: ");
            // Fetch the sensor reading (dBm)
            status = Visa.Printf(pls, "FETCh?\n");
            // Retrieve the ASCII result
            status = Visa.Scanf(pls, "%T", buf);
            // Print it out
            Console.Out.WriteLine(buf);

            // Query for any error from the sensor
            status = Visa.Queryf(pls, "SYSTem:ERRor?\n", "%T", buf);
            Console.Out.WriteLine(buf);

            // Dispose of the session handles
            status = Visa.Close(pls);

            Console.Out.WriteLine("Press any key to exit...");
            Console.ReadKey();

            // The resource manager is closed last because the sensor session was opened through
            // it.
            Visa.Close(defaultRM);
        }
    }
}
