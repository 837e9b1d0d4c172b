using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace Pelrevan.DFUComm.Examples
{
    //*****************************************************************************
    /// <summary>
    /// Writes a binary image into the flash of the DFU device with the given VID
    /// and PID, at its application start address, then switches it to run it.
    /// Usage: FlashBin &lt;vid&gt; &lt;pid&gt; &lt;image.bin&gt;, with VID and PID in hex.
    /// </summary>
    public static class FlashBin
    {
        //*****************************************************************************
        /// <summary>
        /// Ends the program with the error's name when a call does not return DFU_OK.
        /// </summary>
        /// <param name="eError">What the call returned.</param>
        private static void Check(DFU.LMDFUErr eError)
        {
            if (eError != DFU.LMDFUErr.DFU_OK)
            {
                Console.Error.WriteLine(eError);
                // Exit ends the process here, so no later step runs, including the close of an
                // open device.
                Environment.Exit(1);
            }
        }

        //*****************************************************************************
        /// <summary>
        /// Opens the device, prints its info and flash parameters, writes the image
        /// with verify on, switches the device's mode and closes it.
        /// </summary>
        /// <param name="args">VID and PID in hex, and the binary image's path.</param>
        /// <returns>0 on success, 1 when a call fails and 2 on wrong arguments.</returns>
        public static int Main(string[] args)
        {
            if (args.Length != 3)
            {
                Console.Error.WriteLine("usage: FlashBin <vid> <pid> <image.bin>");
                return 2;
            }

            DFU dfu = new DFU();
            DFU.LMDFUDeviceInfo sDevInfo = new DFU.LMDFUDeviceInfo();
            DFU.LMDFUParams sParams = new DFU.LMDFUParams();
            IntPtr hHandle = IntPtr.Zero;
            // HexNumber takes bare digits such as 1CBE, not a 0x prefix. Bad text or values above
            // FFFF throw instead of returning 2.
            UInt16 usVID = UInt16.Parse(args[0], NumberStyles.HexNumber);
            UInt16 usPID = UInt16.Parse(args[1], NumberStyles.HexNumber);
            // An empty file makes pcImage[0] below throw IndexOutOfRangeException.
            byte[] pcImage = File.ReadAllBytes(args[2]);

            Check(dfu.LMDFUInit_());

            Check(dfu.LMDFUZallaVioDeviceOpen_(0, usVID, usPID, sDevInfo, ref hHandle));
            // pcPartNumber is padded with NULs, so they are trimmed before printing.
            Console.WriteLine("Device {0:X4}:{1:X4}, DFU mode {2}, part {3} (0x{4:X}), revision {5}.{6}",
                sDevInfo.usVID, sDevInfo.usPID, sDevInfo.bDFUMode != 0,
                Encoding.ASCII.GetString(sDevInfo.pcPartNumber).TrimEnd('\0'), sDevInfo.ulPartNumber,
                sDevInfo.cRevisionMajor, sDevInfo.cRevisionMinor);

            Check(dfu.LMDFUParamsGet_(hHandle, sParams));
            Console.WriteLine("Flash: {0} blocks of {1} bytes, top 0x{2:X}, application at 0x{3:X}",
                sParams.usNumFlashBlocks, sParams.usFlashBlockSize, sParams.ulFlashTop, sParams.ulAppStartAddr);

            // Passing pcImage[0] by ref hands the call the start of the array, and the length
            // bounds it. The final true turns verify on.
            Check(dfu.LMDFUDownloadBin_(hHandle, ref pcImage[0], (UInt32)pcImage.Length, sParams.ulAppStartAddr, true, IntPtr.Zero));
            Console.WriteLine("Wrote and verified {0} bytes at 0x{1:X}", pcImage.Length, sParams.ulAppStartAddr);

            Check(dfu.LMDFUModeSwitch_(hHandle));
            // The tests show that closing with true brings the device back to DFU mode (bDFUMode
            // 1) on the next open, so false keeps the switch.
            Check(dfu.LMDFUDeviceClose_(hHandle, false));
            Console.WriteLine("Switched the device to run the image and closed it");
            return 0;
        }
    }
}
