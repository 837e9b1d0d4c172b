/*
 * These tests drive each public call of the DFU wrapper against a simulated device found by the
 * VID and PID constants. Each test gets a handle through Open, reads or changes the device, and
 * mostly closes the handle with reset off. Some device state outlasts a handle: a mode switch is
 * still seen on the next open until a close with reset on. A download also leaves its bytes in the
 * file lmdfu-flash.bin, which the test reads back.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;
using LMDFUErr = Pelrevan.DFUComm.DFU.LMDFUErr;

namespace Pelrevan.DFUComm.Tests
{
    //*****************************************************************************
    /// <summary>
    /// One test for each public call of DFU, run against the lmdfu stand-in. The
    /// tests share its one simulated device, so they stay in one class.
    /// </summary>
    public class DFUTests
    {
        /// <summary>
        /// The simulated device answers only to this VID and PID, so an open with any other PID
        /// returns DFU_ERR_NOT_FOUND.
        /// </summary>
        private const UInt16 DFU_VID = 0x1CBE;
        private const UInt16 DFU_PID = 0x00FF;

        private readonly DFU dfu = new DFU();

        /// <summary>
        /// The assert fails the test at the open itself, so later steps never run with a zero
        /// handle; the open fills sDevInfo in place.
        /// </summary>
        private IntPtr Open(DFU.LMDFUDeviceInfo sDevInfo)
        {
            IntPtr hHandle = IntPtr.Zero;
            Assert.Equal(LMDFUErr.DFU_OK, dfu.LMDFUZallaVioDeviceOpen_(0, DFU_VID, DFU_PID, sDevInfo, ref hHandle));
            return hHandle;
        }

        [Fact]
        public void InitSucceeds()
        {
            Assert.Equal(LMDFUErr.DFU_OK, dfu.LMDFUInit_());
        }

        [Fact]
        public void OpenFindsTheDeviceByVidAndPidOnly()
        {
            DFU.LMDFUDeviceInfo sDevInfo = new DFU.LMDFUDeviceInfo();
            IntPtr hHandle = Open(sDevInfo);

            Assert.NotEqual(IntPtr.Zero, hHandle);
            Assert.Equal(DFU_VID, sDevInfo.usVID);
            Assert.Equal(DFU_PID, sDevInfo.usPID);
            Assert.Equal(0x123u, sDevInfo.ulPartNumber);
            Assert.Equal("TM4C123G", Encoding.ASCII.GetString(sDevInfo.pcPartNumber).TrimEnd('\0'));
            dfu.LMDFUDeviceClose_(hHandle, false);

            IntPtr hOther = IntPtr.Zero;
            Assert.Equal(LMDFUErr.DFU_ERR_NOT_FOUND,
                dfu.LMDFUZallaVioDeviceOpen_(0, DFU_VID, 0x1234, new DFU.LMDFUDeviceInfo(), ref hOther));
        }

        [Fact]
        public void CloseFreesTheHandle()
        {
            IntPtr hHandle = Open(new DFU.LMDFUDeviceInfo());

            Assert.Equal(LMDFUErr.DFU_OK, dfu.LMDFUDeviceClose_(hHandle, false));
            // After the first close the handle is no longer valid, so a second close on it returns
            // DFU_ERR_HANDLE.
            Assert.Equal(LMDFUErr.DFU_ERR_HANDLE, dfu.LMDFUDeviceClose_(hHandle, false));
        }

        [Fact]
        public void ParamsDescribeTheFlash()
        {
            DFU.LMDFUParams sParams = new DFU.LMDFUParams();
            IntPtr hHandle = Open(new DFU.LMDFUDeviceInfo());

            Assert.Equal(LMDFUErr.DFU_OK, dfu.LMDFUParamsGet_(hHandle, sParams));
            // Together these give 1024 * 256 = 0x40000, the flash top, and the application starts
            // 6 blocks in, at 0x1800.
            Assert.Equal(1024, sParams.usFlashBlockSize);
            Assert.Equal(256, sParams.usNumFlashBlocks);
            Assert.Equal(0x40000u, sParams.ulFlashTop);
            Assert.Equal(0x1800u, sParams.ulAppStartAddr);
            dfu.LMDFUDeviceClose_(hHandle, false);
        }

        [Fact]
        public void ModeSwitchShowsOnReopenUntilAReset()
        {
            DFU.LMDFUDeviceInfo sDevInfo = new DFU.LMDFUDeviceInfo();
            IntPtr hHandle = Open(sDevInfo);
            byte bDFUMode = sDevInfo.bDFUMode;

            Assert.Equal(LMDFUErr.DFU_OK, dfu.LMDFUModeSwitch_(hHandle));
            dfu.LMDFUDeviceClose_(hHandle, false);
            hHandle = Open(sDevInfo);
            Assert.NotEqual(bDFUMode, sDevInfo.bDFUMode);

            // Closing with reset on undoes the switch, so the next open reports DFU mode 1 again.
            dfu.LMDFUDeviceClose_(hHandle, true);
            hHandle = Open(sDevInfo);
            Assert.Equal(1, sDevInfo.bDFUMode);
            dfu.LMDFUDeviceClose_(hHandle, false);
        }

        [Fact]
        public void DownloadBinWritesTheImageAtItsAddress()
        {
            DFU.LMDFUParams sParams = new DFU.LMDFUParams();
            IntPtr hHandle = Open(new DFU.LMDFUDeviceInfo());
            // A new Guid gives 16 fresh bytes, so leftover bytes in the flash file from an earlier
            // run will not match them.
            byte[] pcImage = Guid.NewGuid().ToByteArray();
            UInt32 ulImageLen = (UInt32)pcImage.Length;
            dfu.LMDFUParamsGet_(hHandle, sParams);

            Assert.Equal(LMDFUErr.DFU_OK,
                dfu.LMDFUDownloadBin_(hHandle, ref pcImage[0], ulImageLen, sParams.ulAppStartAddr, true, IntPtr.Zero));
            // The file's byte offset equals the flash address, so the image is found 0x1800 bytes
            // into the file.
            Assert.Equal(pcImage, File.ReadAllBytes("lmdfu-flash.bin").Skip((int)sParams.ulAppStartAddr).Take(pcImage.Length));
            // Starting at 0x3FFFE, a 16-byte image would end 14 bytes past the flash top, so the
            // download is refused.
            Assert.Equal(LMDFUErr.DFU_ERR_INVALID_SIZE,
                dfu.LMDFUDownloadBin_(hHandle, ref pcImage[0], ulImageLen, sParams.ulFlashTop - 2, true, IntPtr.Zero));
            dfu.LMDFUDeviceClose_(hHandle, false);
        }
    }
}
