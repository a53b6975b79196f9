/*
 * Locates the directory that holds the running code's assembly.
 */
using Microsoft.Samples.Printing.PrinterExtension.Types;

using Microsoft.Samples.Printing.PrinterExtension;
using System.Printing;

using System.IO;
using FW5SDK;

namespace BiDiPrinterSdk
{
    public class UIConfig
    {
        /// <summary>
        /// Gets the driver path.
        /// </summary>
        public static string GetDriverPath()
        {
            // Path.GetDirectoryName strips the file name from the executing assembly's file
            // location.
            return Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
        }
    }
}
