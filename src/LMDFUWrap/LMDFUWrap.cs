using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Pelrevan.DFUComm
{
	/// <summary>
	/// A thin wrapper over lmdfu.dll. Each public method forwards to a private extern import and
	/// returns its result as an LMDFUErr. A device handle obtained from an open call must be
	/// released with LMDFUDeviceClose_.
	/// </summary>
	public class DFU
	{

        //*****************************************************************************
        // Constants
        //*****************************************************************************

        /// <summary>
        /// Maximum allowable part number length.
        /// </summary>
        public const int NUM_PART_STRING_CHARS = 10;


        //*****************************************************************************
        // Structures
        //*****************************************************************************

        //*****************************************************************************
        /// <summary>
        /// Structure capturing key information about an LM Firmware Update Tool device.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 8)]
        public class LMDFUDeviceInfo
        {
            /// <summary>Device vendor ID.</summary>
            public UInt16   usVID;
            
            /// <summary>Device product ID.</summary>
            public UInt16   usPID;
            
            /// <summary>Device version.</summary>
            public UInt16   usDevice;
            
            /// <summary>Detach timeout in milliseconds.</summary>
            public UInt16   usDetachTimeOut;
            
            /// <summary>Transfer size.</summary>
            public UInt16   usTransferSize;
            
            /// <summary>DFU attributes bitmap.</summary>
            public byte     ucDFUAttributes;
            
            /// <summary>Manufacturer string descriptor index.</summary>
            public byte     ucManufacturerString;
            
            /// <summary>Product string descriptor index.</summary>
            public byte     ucProductString;
            
            /// <summary>Serial number string descriptor index.</summary>
            public byte     ucSerialString;
            
            /// <summary>DFU interface string descriptor index.</summary>
            public byte     ucDFUInterfaceString;
            
            /// <summary>Set true if Stellaris JTAG extensions are supported by this device.</summary>
            public byte     bSupportsStellarisExtensions;
            
            /// <summary>Set to true if the device is currently in DFU mode since in that case its
            /// descriptors will not be reflective of those reported when in runtime mode.</summary>
            public byte     bDFUMode;
            
            /// <summary>For custom devices, this field is used to show the part number. pcPartNumber
            /// will be an empty string otherwise.</summary>
            public UInt32   ulPartNumber;
            
            /// <summary>For custom devices, this field is used to show the revision number major. 
            /// 0 for other revisions.</summary>
            public byte     cRevisionMajor;
            
            /// <summary>For custom devices, this field is used to show the revision number minor.
            /// 0 for other revisions.</summary>
            public byte     cRevisionMinor;

            /// <summary>For custom devices, this field is used to show the part number. pcPartNumber
            /// will be an empty string otherwise.</summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = NUM_PART_STRING_CHARS)]
            public byte[]  pcPartNumber;
        }


        /// <summary>
        /// Fields are marshalled in declaration order, so they must keep the native structure's
        /// order and widths. With Pack = 8 the offsets are 0, 2, 4 and 8, giving 12 bytes with no
        /// padding. Being a class, it is passed by reference, and the native side fills the
        /// caller's instance in place.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 8)]
        public class LMDFUParams
        {
            /// <summary>Flash block size in bytes.</summary>
            public UInt16   usFlashBlockSize;
            
            /// <summary>Number of flash blocks.</summary>
            public UInt16   usNumFlashBlocks;
            
            /// <summary>Flash size in bytes.</summary>
            public UInt32   ulFlashTop;
            
            /// <summary>Application start address.</summary>
            public UInt32   ulAppStartAddr;
        }


        //*****************************************************************************
        // Enumerated Types
        //*****************************************************************************

        //*****************************************************************************
        /// <summary>
        /// Return values for LMDFU library functions.
        /// </summary>		
		public enum LMDFUErr
        {
            /// <summary>Error writing or verifying at verification in the downlaod step.</summary>
            DFU_ERR_VERIFY_FAIL     = -14,

            /// <summary>Uploaded data verification step failed.</summary>
            DFU_ERR_CANT_VERIFY     = -13,

            /// <summary>Error reported in the download stage.</summary>
            DFU_ERR_DNLOAD_FAIL     = -12,

            /// <summary>Received a stalled packet error while downloading firmware.</summary>
            DFU_ERR_STALL           = -11,
            
            /// <summary>The USB transaction timed out.</summary>
            DFU_ERR_TIMEOUT         = -10,

            /// <summary>Device unexpectedly disconnected.</summary>
            DFU_ERR_DISCONNECTED    = -9,

            /// <summary>The size of the firmware file is too large for the device.</summary>
            DFU_ERR_INVALID_SIZE    = -8,

            /// <summary>Start address is too large.</summary>
            DFU_ERR_INVALID_ADDR    = -7,

            /// <summary>Invalid format of the file - not a DFU file and not specified as binary.</summary>
            DFU_ERR_INVALID_FORMAT  = -6,

            /// <summary>The device does not support the requested operation.</summary>
            DFU_ERR_UNSUPPORTED     = -5,
            
            /// <summary>Unknown error occurred.</summary>
            DFU_ERR_UNKNOWN         = -4,
            
            /// <summary>The device requested was not found.</summary>
            DFU_ERR_NOT_FOUND       = -3,
            
            /// <summary>System memory allocation failed.</summary>
            DFU_ERR_MEMORY          = -2,
            
            /// <summary>The device handle is invalid.</summary>
            DFU_ERR_HANDLE          = -1,
            
            /// <summary>Success.</summary>
            DFU_OK                  = 0,
		}


        //*****************************************************************************
        /// <summary>
        /// DFU device status codes
        /// </summary>	
        public enum DFUStatus
        {
            /// <summary>
            /// These values are implicit and run from 0 to 15 in declaration order. They must match
            /// the status codes the device reports. Inserting or reordering members changes what
            /// LMDFUStatusGet results decode to.
            /// </summary>
            STATUS_OK,                  ///< No error condition is present.
            STATUS_ERR_TARGET,          ///< File is not targeted for use by this device.
            STATUS_ERR_FILE,            ///< File is for this device but fails some vendor-specific verification test.
            STATUS_ERR_WRITE,           ///< Device is unable to write memory.
            STATUS_ERR_ERASE,           ///< Memory erase function failed.
            STATUS_ERR_CHECK_ERASED,    ///< Memory erase check failed.
            STATUS_ERR_PROG,            ///< Program memory function failed.
            STATUS_ERR_VERIFY,          ///< Programmed memory failed verification.
            STATUS_ERR_ADDRESS,         ///< Cannot program memory due to received address that is out of range.
            STATUS_ERR_NOTDONE,         ///< Received DFU_DOWNLOAD with wLength = 0, but device does not think it has all of the data yet.
            STATUS_ERR_FIRMWARE,        ///< Device's fimware is corrupt. It cannot return to run-time (non-DFU) operations.
            STATUS_ERR_VENDOR,          ///< iString indicates a vendor-specific error.
            STATUS_ERR_USBR,            ///< Device detected unexpected USB reset signaling.
            STATUS_ERR_POR,             ///< Device detected unexpected power on reset.
            STATUS_ERR_UNKNOWN,         ///< Something went wrong, but the device does not know what it was.
            STATUS_ERR_STALLEDPKT,      ///< Device stalled an unexpected request.
        };
        


        //*****************************************************************************
        // External Functions
        //*****************************************************************************

        [DllImport("lmdfu.dll", EntryPoint = "LMDFUInit")]
        private static extern LMDFUErr LMDFUInit();

        /// <summary>
        /// The return value comes back as a raw int and is cast to LMDFUErr by the callers.
        /// psDevInfo is an [Out] class instance that the native side fills. phHandle receives the
        /// opened device handle.
        /// </summary>
        [DllImport("lmdfu.dll", EntryPoint = "LMDFUDeviceOpen")]
        private static extern int LMDFUDeviceOpen(
                int iDeviceIndex, [Out, MarshalAs(UnmanagedType.LPStruct)] LMDFUDeviceInfo psDevInfo, ref IntPtr phHandle);

        /// <summary>
        /// With no MarshalAs on bReset, it is marshalled as a 4-byte Win32 BOOL, the default for
        /// bool parameters in platform invoke.
        /// </summary>
        [DllImport("lmdfu.dll", EntryPoint = "LMDFUDeviceClose")]
        private static extern int LMDFUDeviceClose(
                IntPtr   hHandle, bool bReset);

        /// <summary>
        /// pusStringLen is passed by ref, so the native side can both read it and write back to it.
        /// </summary>
        [DllImport("lmdfu.dll", EntryPoint = "LMDFUDeviceStringGet")]
        private static extern int LMDFUDeviceStringGet(
                IntPtr hHandle, byte ucStringIndex, UInt16 usLanguageID, string pcString, ref UInt16 pusStringLen);

        /// <summary>
        /// As with LMDFUDeviceStringGet, pusStringLen is passed by ref and may be updated by the
        /// native side.
        /// </summary>
        [DllImport("lmdfu.dll", EntryPoint = "LMDFUDeviceASCIIStringGet")]
        private static extern int LMDFUDeviceASCIIStringGet(
                IntPtr hHandle, byte ucStringIndex, string pcString, ref UInt16  pusStringLen);

        /// <summary>
        /// psParams is an [Out] class instance that the native side fills directly.
        /// </summary>
        [DllImport("lmdfu.dll", EntryPoint = "LMDFUParamsGet")]
        private static extern int LMDFUParamsGet(
                IntPtr hHandle, [Out, MarshalAs(UnmanagedType.LPStruct)] LMDFUParams  psParams);

        /// <summary>
        /// Passing the first array element by ref hands the native side a pointer to the image
        /// start. ulImageLen must not exceed the bytes available from that element.
        /// pbStellarisFormat receives a one-byte flag written by the library.
        /// </summary>
        [DllImport("lmdfu.dll", EntryPoint = "LMDFUIsValidImage")]
        private static extern int LMDFUIsValidImage(
                IntPtr hHandle, ref byte pcDFUImage, UInt32 ulImageLen, ref byte pbStellarisFormat);

        /// <summary>
        /// The image is passed the same way as in LMDFUIsValidImage, as a ref to its first byte
        /// plus an explicit length. Each bool is marshalled as a 4-byte Win32 BOOL by default.
        /// </summary>
        [DllImport("lmdfu.dll", EntryPoint = "LMDFUDownload")]
        private static extern int LMDFUDownload(
                IntPtr hHandle, ref byte pcDFUImage, UInt32 ulImageLen, bool bVerify, bool bIgnoreIDs, IntPtr hwndNotify);

        /// <summary>
        /// The binary image is passed as a ref to its first byte, together with an explicit length
        /// and a start address.
        /// </summary>
        [DllImport("lmdfu.dll", EntryPoint = "LMDFUDownloadBin")]
        private static extern int LMDFUDownloadBin(
                IntPtr hHandle, ref byte pcBinaryImage, UInt32 ulImageLen, UInt32 ulStartAddr, bool bVerify, IntPtr hwndNotify);

        /// <summary>
        /// The erase covers ulEraseLen bytes starting at ulStartAddr.
        /// </summary>
        [DllImport("lmdfu.dll", EntryPoint = "LMDFUErase")]
        private static extern int LMDFUErase(
                IntPtr hHandle, UInt32 ulStartAddr, UInt32 ulEraseLen, bool bVerify, IntPtr hwndNotify);
                
        /// <summary>
        /// Checks ulLen bytes starting at ulStartAddr.
        /// </summary>
        [DllImport("lmdfu.dll", EntryPoint = "LMDFUBlankCheck")]
        private static extern int LMDFUBlankCheck(
                IntPtr hHandle, UInt32 ulStartAddr, UInt32 ulLen);
                
        /// <summary>
        /// The native side writes up to ulImageLen bytes starting at the referenced byte. The
        /// caller's array must have that much room from the element passed in.
        /// </summary>
        [DllImport("lmdfu.dll", EntryPoint = "LMDFUUpload")]
        private static extern int LMDFUUpload(
                IntPtr hHandle, ref byte  pcBuffer, UInt32 ulStartAddr, UInt32 ulImageLen, bool bRaw, IntPtr hwndNotify);

        /// <summary>
        /// DFUStatus has an int underlying type, so the native side writes a 4-byte value into
        /// pStatus.
        /// </summary>
        [DllImport("lmdfu.dll", EntryPoint = "LMDFUStatusGet")]
        private static extern int LMDFUStatusGet(
                IntPtr hHandle, ref DFUStatus pStatus);

        [DllImport("lmdfu.dll", EntryPoint = "LMDFUModeSwitch")]
        private static extern int LMDFUModeSwitch(
                IntPtr hHandle);
                
        [DllImport("lmdfu.dll", EntryPoint = "LMDFUErrorStringGet")]
        private static extern string LMDFUErrorStringGet(
                LMDFUErr eError);


        //*****************************************************************************
        // Removal of system dependency on vid & pid definition
        //*****************************************************************************           

        [DllImport("lmdfu.dll", EntryPoint = "LMDFUZallaVioDeviceOpen")]
        private static extern LMDFUErr LMDFUZallaVioDeviceOpen(int iDeviceIndex,
            UInt16 dfu_VID,
            UInt16 dfu_PID, 
            [Out, MarshalAs(UnmanagedType.LPStruct)] LMDFUDeviceInfo psDevInfo,
            ref IntPtr phHandle);

        //*****************************************************************************

        // Public Functions
        //*****************************************************************************

        //*****************************************************************************
        /// <summary>
        /// Initializes the DFU library for use. This function must be called before any other DFU Library function. LMDFUInit may be called multiple times but LMDFUCleanup must be called for each successful LMDFUInit call before the library will actually finalize.
        /// </summary>
        /// <returns>DFU_OK on success and a non-zero error code on error.</returns>
        /// <remarks>This function is automatically called with other DFU Library functions when necessary.
        /// See Also: LMDFUCleanup </remarks>
        public LMDFUErr LMDFUInit_()
        {   
            // LMDFUInit is declared as returning LMDFUErr directly, so no cast is needed here,
            // unlike the imports that return int.
            return(LMDFUInit());
        }


        //*****************************************************************************
        // A version of LMDFUDeviceOpen() that takes vid & pid from the main application
        // rather than trying to find them from the library itself.
        /// <summary>
        /// Returns a handle to a device that can be used in future calls to the library. Cannot be called on DFU devices since they are not labeled as LM Flash Programmer devices.
        /// </summary>
        /// <param name="iDevIndex">Device index. If the device is unknown this can just be any index between 0 and the number of LM Flash Programmer devices.</param> 
        /// <param name="phHandle">Pointer to a location to receive the device handle.</param> 
        /// <returns>DFU_OK on success and a non-zero error code on error.</returns>
        /// <remarks>Any successfully opened handle must eventually be passed to LMDFUDeviceClose to be freed. </remarks>
        public LMDFUErr LMDFUZallaVioDeviceOpen_(int iDevIndex, UInt16 dfu_VID, UInt16 dfu_PID, LMDFUDeviceInfo sDevInfo, ref IntPtr phHandle)
        {
            // The caller's VID and PID are forwarded unchanged to the native open call. sDevInfo
            // must be an existing instance, because the native side fills it in place. phHandle
            // receives the handle that must later be closed.
            return (LMDFUZallaVioDeviceOpen(iDevIndex, dfu_VID, dfu_PID, sDevInfo, ref phHandle));
        }
        //*****************************************************************************

        //*****************************************************************************
        /// <summary>
        /// Closes a device handle that has been successful previously passed to LMDFUDeviceOpen().
        /// </summary>
        /// <param name="hHandle">Device handle.</param> 
        /// <param name="bReset">Set true to cause the device to reset itself before returning. Cannot be set true for Tiva devices.</param>
        /// <returns>DFU_OK on success and a non-zero error code on error.</returns>
        /// <remarks>Any successfully opened handle must eventually be passed to LMDFUDeviceClose to be freed, though the library will attempt to free any unclosed handles on cleanup.</remarks>
        public LMDFUErr LMDFUDeviceClose_(IntPtr hHandle, bool bReset)
        {
            // Casting an int to an enum does not validate it. A native return value that matches
            // no LMDFUErr member passes through unchanged, so callers should not assume the result
            // is always one of the named codes.
            return((LMDFUErr)LMDFUDeviceClose(hHandle, bReset));
        }


        //*****************************************************************************
        /// <summary>
        /// Gets various parameters about the DFU device.
        /// </summary>
        /// <param name="hHandle">Device handle.</param> 
        /// <param name="psParams">Pointer to a ::LMDFUParams structure to fill.</param>
        /// <returns>DFU_OK on success and a non-zero error code on error.</returns>
        public LMDFUErr LMDFUParamsGet_(IntPtr hHandle, LMDFUParams psParams)
        {	
            // psParams must be an instance allocated by the caller. Its fields are overwritten by
            // the native call, and they are only meaningful when the result is DFU_OK.
            return((LMDFUErr)LMDFUParamsGet(hHandle, psParams));
        }


        //*****************************************************************************
        /// <summary>
        /// Switches the device from DFU runtime mode to the device runtime mode. 
        /// </summary>
        /// <param name="hHandle">Device handle.</param> 
        /// <returns>DFU_OK on success and a non-zero error code on error.</returns>
        /// <remarks>Not valid for Stellaris devices. Can also just use LMDFUDeviceClose() with bReset (finally) to cause the device mode to switch back to DFU run time mode.</remarks>
        public LMDFUErr LMDFUModeSwitch_(IntPtr hHandle)
        {
            // The int result is cast to LMDFUErr without range checking, as in the other wrappers.
            return((LMDFUErr)LMDFUModeSwitch(hHandle));
        }


        //*****************************************************************************
        /// <summary>
        /// Writes block of data to the device starting at the specified address.
        /// </summary>
        /// <param name="hHandle">Device handle.</param> 
        /// <param name="pcBinaryImage">Pointer to a byte array containing the binary data image to send.</param> 
        /// <param name="ulImageLen">Length of the binary data image.</param>
        /// <param name="ulStartAddr">Start address to write the data.</param>
        /// <param name="bVerify">Set true to have the library verify the firmware after downloading it.</param>
        /// <param name="hwndNotify">Handle of notification window. LMDFU_PROGRESS messages will be sent to this window with the high word set to the 0 - 100 percent complete and the low word holding the current operation; either LMDFU_DOWNLOADING, LMDFU_ERASING, LMDFU_VERIFYING or LMDFU_BLANK_CHECKING. Set NULL to not receive notifications.</param>
        /// <returns>DFU_OK on success and a non-zero error code on error.</returns>
        /// <remarks>After the download is complete the device will be reset. For Stellaris devices, it may be necessary for the application to perform additional processing to make the device boot into the newly programmed firmware. Does not do any error checking for you so if you send garbage you will get garbage.</remarks>
        public LMDFUErr LMDFUDownloadBin_(IntPtr hHandle, ref byte pcBinaryImage, UInt32 ulImageLen, UInt32 ulStartAddr, bool bVerify, IntPtr hwndNotify)
        {	
            // Pass the first element of the image array by ref. The native side receives only that
            // address and reads ulImageLen bytes from it, so the array must hold at least that
            // many bytes from the element passed. Pass IntPtr.Zero as hwndNotify to receive no
            // progress messages.
            return((LMDFUErr)LMDFUDownloadBin(hHandle, ref pcBinaryImage, ulImageLen, ulStartAddr, bVerify, hwndNotify));
        }

	}
}
