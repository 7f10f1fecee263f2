/*
 * Command-line entry point that takes the hex file path and then the settings XML path. It checks
 * that both files exist and runs PerformCRC on them. Any exception from loading the settings or
 * from computing and writing the CRC is caught and kept as a message.
 */
using System;
using Keil;
using System.IO;

namespace KeilPostBuild
{
    class Program
    {
        static void Main(string[] args)
        {
            Boolean error = true;
            string sourceHexFile = "";
            string settingsXMLFile = "";
            string msgString = "";

            if (args != null)
            {
                // Arguments beyond the first two are ignored.
                if (args.Length >= 2)
                {
                    sourceHexFile = args[0];
                    settingsXMLFile = args[1];
                    if (File.Exists(sourceHexFile))
                    {
                        if (File.Exists(settingsXMLFile))
                        {
                            try
                            {
                                KeilHelper CRCWriter = new KeilHelper(settingsXMLFile);
                                CRCWriter.PerformCRC(sourceHexFile);
                                error = false;
                            }
                            catch (Exception e)
                            {
                                // Only the exception message is kept; its type and stack trace are
                                // dropped.
                                msgString = "Error performing CRC:\n" + e.Message;
                                error = true;
                            }
                        }
                        else
                            msgString = "Settings XML file not found";
                    }
                    else
                        msgString = "Source Hex file not found";
                }
                else
                    msgString = "Invalid length of arguments";
            }
            else
                msgString = "Invalid length of arguments";
            // Output is shown only on failure, which also exits with code 1; a successful run prints
            // nothing and exits at once with code 0.
            if (error)
            {
                Environment.ExitCode = 1;
                Console.WriteLine("--- ZallaTec Post Build CRC ---");
                Console.WriteLine(msgString);
                Stream inputStream = Console.OpenStandardInput();
                byte[] bytes = new byte[100];
                // Blocks until input arrives, though Read returns 0 at once if standard input is
                // already at its end, as when it is redirected from an empty source.
                inputStream.Read(bytes, 0, bytes.Length); // Wait for user input
            }
        }
    }
}
