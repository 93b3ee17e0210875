using System;
using MiVisa;
using System.Text;

namespace ConsoleApplication1
{
    //Class initializes PLS, and takes five power measurements
    class Program
    {
        /// <summary>
        /// Opens the sensor chosen at the console, resets and configures it, then prints five
        /// averaged power readings and the error queue.
        /// </summary>
        static void Main(string[] args)
        {

            //Initialize variables
            ViStatus status;
            ViSession rmSession;
            ViSession PLSSession;
            StringBuilder strBuilder = new StringBuilder(1000);


            //Get default resource manager
            status = Visa.GetDefaultRM(out rmSession);

            //Request serial number and model from the user
            Console.Out.WriteLine("Enter PLS serial number:");
            string serialNumber = Console.In.ReadLine();
            Console.Out.WriteLine("Select a model (1 - PLS-06, 2 - PLS-26, 3 - PLS-50):");
            string model = Console.In.ReadLine();

            //Construct the resource name
            // A choice that is not a number counts as 0, which no model has, so the open fails.
            int.TryParse(model, out int modelNumber);
            string resourceName = "USB0::0x2b70::0x002" + (modelNumber - 1) + "::" + serialNumber + "::0::INSTR";

            //Open the PLS
            status = Visa.Open(rmSession, resourceName, ViAccessMode.VI_EXCLUSIVE_LOCK, 5000, out PLSSession);
            // Only the open and the wait for each reading are checked; other status values are
            // overwritten without being tested.
            if (status != ViStatus.VI_SUCCESS)
            {
                Visa.StatusDesc(rmSession, status, strBuilder);
                Console.Out.WriteLine("viOpen: " + strBuilder);
                Console.ReadKey();
                return;
            }

            //Set timeout
            status = Visa.SetAttribute(PLSSession, ViAttr.VI_ATTR_TMO_VALUE, 3000);

            //Clear error queue
            status = Visa.Printf(PLSSession, "*CLS\n");

            //Reset the instrument
            status = Visa.Printf(PLSSession, "*RST\n");

            //Print the identity string
            status = Visa.Queryf(PLSSession, "*IDN?\n", "%T", strBuilder);
            Console.Out.WriteLine("IDN: " + strBuilder);

            //Configure the device
            status = Visa.Printf(PLSSession, "SENSe:DETector:FUNCtion AVERage\n");
            status = Visa.Printf(PLSSession, "SENSe:AVERage:COUNt:AUTO OFF\n");
            status = Visa.Printf(PLSSession, "SENSe:AVERage:COUNt 10\n");
            status = Visa.Printf(PLSSession, "SENSe:FREQuency 50MHz\n");
            status = Visa.Queryf(PLSSession, "UNIT:POWer?\n", "%T", strBuilder);
            Console.Out.WriteLine("units: " + strBuilder);

            //Attempt to acquire measurement
            status = Visa.Printf(PLSSession, ":INITiate:CONTinuous OFF\n");
            status = Visa.Queryf(PLSSession, "SYSTem:ERRor?\n", "%T", strBuilder);
            Console.Out.WriteLine("Error: " + strBuilder);

            for (int i = 0; i < 5; i++)
            {
                status = Visa.Printf(PLSSession, ":INITiate:IMMediate\n");
                status = Visa.Printf(PLSSession, "*OPC?\n");
                // The *OPC? reply arrives only after the triggered measurement completes, so a
                // read timeout is retried, ten times at most, until the reply comes.
                int tries = 0;
                do
                {
                    status = Visa.Scanf(PLSSession, "%T", strBuilder);
                } while (status == ViStatus.VI_ERROR_TMO && ++tries < 10);
                if (status < 0)
                {
                    Visa.StatusDesc(PLSSession, status, strBuilder);
                    Console.Out.WriteLine("viScanf: " + strBuilder);
                    break;
                }
                // Fetched only once the wait above has consumed the *OPC? reply, so this read
                // returns the power value.
                status = Visa.Printf(PLSSession, "FETCh:SCALar:POWer:AC?\n");
                status = Visa.Scanf(PLSSession, "%T", strBuilder);
                Console.Out.WriteLine("power = " + strBuilder);
            }

            //Print the error queue
            status = Visa.Queryf(PLSSession, "SYSTem:ERRor?\n", "%T", strBuilder);
            Console.Out.WriteLine("Error: " + strBuilder);
            Console.Out.WriteLine("Press any key to exit...");

            // Waits for a key so the console stays open before the sessions are closed.
            Console.ReadKey();
            //Close the PLS
            status = Visa.Close(PLSSession);
            Visa.Close(rmSession);
        }
    }
}
