//*****************************************************************************
// Stand-in for TI's native USB DFU library lmdfu.dll and one simulated USB DFU
// device, with no USB. It exports only the entry points that the LMDFUWrap
// wrapper calls, as its DllImports marshal them, and keeps the device's flash
// in the file lmdfu-flash.bin in the current directory.
//*****************************************************************************

#include <stdint.h>
#include <stdio.h>
#include <string.h>

//*****************************************************************************
// Return values, as LMDFUErr in the wrapper.
//*****************************************************************************
#define DFU_ERR_VERIFY_FAIL     -14
#define DFU_ERR_DNLOAD_FAIL     -12
#define DFU_ERR_INVALID_SIZE    -8
#define DFU_ERR_INVALID_ADDR    -7
#define DFU_ERR_NOT_FOUND       -3
#define DFU_ERR_MEMORY          -2
#define DFU_ERR_HANDLE          -1
#define DFU_OK                  0

//*****************************************************************************
// Structures, with the field order and sizes of the wrapper's classes.
//*****************************************************************************
#define NUM_PART_STRING_CHARS   10

typedef struct
{
    uint16_t usVID;
    uint16_t usPID;
    uint16_t usDevice;
    uint16_t usDetachTimeOut;
    uint16_t usTransferSize;
    uint8_t  ucDFUAttributes;
    uint8_t  ucManufacturerString;
    uint8_t  ucProductString;
    uint8_t  ucSerialString;
    uint8_t  ucDFUInterfaceString;
    uint8_t  bSupportsStellarisExtensions;
    uint8_t  bDFUMode;
    uint32_t ulPartNumber;
    uint8_t  cRevisionMajor;
    uint8_t  cRevisionMinor;
    char     pcPartNumber[NUM_PART_STRING_CHARS];
}
tLMDFUDeviceInfo;

typedef struct
{
    uint16_t usFlashBlockSize;
    uint16_t usNumFlashBlocks;
    uint32_t ulFlashTop;
    uint32_t ulAppStartAddr;
}
tLMDFUParams;

//*****************************************************************************
// The simulated device: a TM4C123G in DFU mode with 256 KB of flash in 1 KB
// blocks.
//*****************************************************************************
#define FLASH_BLOCK_SIZE        1024
#define NUM_FLASH_BLOCKS        256
#define FLASH_TOP               (FLASH_BLOCK_SIZE * NUM_FLASH_BLOCKS)
#define APP_START_ADDR          0x1800
#define FLASH_FILE              "lmdfu-flash.bin"
#define MAX_OPEN_HANDLES        16

static tLMDFUDeviceInfo g_sDevice =
{
    0x1CBE, 0x00FF,                     // VID and PID
    0x0100, 1000, FLASH_BLOCK_SIZE,     // version, detach timeout, transfer size
    0x0F,                               // DFU attributes
    1, 2, 3, 4,                         // string descriptor indices
    1, 1,                               // Stellaris extensions, DFU mode
    0x123, 7, 0, "TM4C123G"             // part number, revision, part string
};

static uintptr_t g_phOpen[MAX_OPEN_HANDLES];
static uintptr_t g_hLastHandle;

//*****************************************************************************
// Returns the slot that holds a handle, or -1 where none does. A zero handle
// finds a free slot.
//*****************************************************************************
static int
HandleSlot(uintptr_t hHandle)
{
    int iSlot;

    for(iSlot = 0; iSlot < MAX_OPEN_HANDLES; iSlot++)
    {
        if(g_phOpen[iSlot] == hHandle)
        {
            return(iSlot);
        }
    }
    return(-1);
}

//*****************************************************************************
// Returns the slot of an open handle, or -1 where the handle is not open.
//*****************************************************************************
static int
OpenSlot(uintptr_t hHandle)
{
    return(hHandle ? HandleSlot(hHandle) : -1);
}

int
LMDFUInit(void)
{
    return(DFU_OK);
}

int
LMDFUZallaVioDeviceOpen(int iDeviceIndex, uint16_t usVID, uint16_t usPID,
                        tLMDFUDeviceInfo *psDevInfo, uintptr_t *phHandle)
{
    int iSlot;

    if((iDeviceIndex != 0) || (usVID != g_sDevice.usVID) ||
       (usPID != g_sDevice.usPID))
    {
        return(DFU_ERR_NOT_FOUND);
    }

    iSlot = HandleSlot(0);
    if(iSlot < 0)
    {
        return(DFU_ERR_MEMORY);
    }

    g_phOpen[iSlot] = ++g_hLastHandle;
    *phHandle = g_hLastHandle;
    *psDevInfo = g_sDevice;
    return(DFU_OK);
}

int
LMDFUDeviceClose(uintptr_t hHandle, int bReset)
{
    int iSlot = OpenSlot(hHandle);

    if(iSlot < 0)
    {
        return(DFU_ERR_HANDLE);
    }

    g_phOpen[iSlot] = 0;
    if(bReset)
    {
        g_sDevice.bDFUMode = 1;
    }
    return(DFU_OK);
}

int
LMDFUParamsGet(uintptr_t hHandle, tLMDFUParams *psParams)
{
    if(OpenSlot(hHandle) < 0)
    {
        return(DFU_ERR_HANDLE);
    }

    psParams->usFlashBlockSize = FLASH_BLOCK_SIZE;
    psParams->usNumFlashBlocks = NUM_FLASH_BLOCKS;
    psParams->ulFlashTop = FLASH_TOP;
    psParams->ulAppStartAddr = APP_START_ADDR;
    return(DFU_OK);
}

int
LMDFUModeSwitch(uintptr_t hHandle)
{
    if(OpenSlot(hHandle) < 0)
    {
        return(DFU_ERR_HANDLE);
    }

    g_sDevice.bDFUMode = !g_sDevice.bDFUMode;
    return(DFU_OK);
}

//*****************************************************************************
// Writes the image into the flash file, creating the file erased where it is
// missing. There is no window to send progress to, so hwndNotify is ignored.
//*****************************************************************************
int
LMDFUDownloadBin(uintptr_t hHandle, const uint8_t *pcBinaryImage,
                 uint32_t ulImageLen, uint32_t ulStartAddr, int bVerify,
                 void *hwndNotify)
{
    static uint8_t pcBuffer[FLASH_TOP];
    FILE *pFile;
    int iRetcode = DFU_OK;

    (void)hwndNotify;

    if(OpenSlot(hHandle) < 0)
    {
        return(DFU_ERR_HANDLE);
    }
    if(ulStartAddr >= FLASH_TOP)
    {
        return(DFU_ERR_INVALID_ADDR);
    }
    if(ulImageLen > FLASH_TOP - ulStartAddr)
    {
        return(DFU_ERR_INVALID_SIZE);
    }

    pFile = fopen(FLASH_FILE, "r+b");
    if(!pFile)
    {
        memset(pcBuffer, 0xFF, FLASH_TOP);
        pFile = fopen(FLASH_FILE, "w+b");
        if(!pFile || (fwrite(pcBuffer, 1, FLASH_TOP, pFile) != FLASH_TOP))
        {
            iRetcode = DFU_ERR_DNLOAD_FAIL;
        }
    }

    if((iRetcode == DFU_OK) &&
       (fseek(pFile, ulStartAddr, SEEK_SET) ||
        (fwrite(pcBinaryImage, 1, ulImageLen, pFile) != ulImageLen) ||
        fflush(pFile)))
    {
        iRetcode = DFU_ERR_DNLOAD_FAIL;
    }

    if((iRetcode == DFU_OK) && bVerify &&
       (fseek(pFile, ulStartAddr, SEEK_SET) ||
        (fread(pcBuffer, 1, ulImageLen, pFile) != ulImageLen) ||
        memcmp(pcBuffer, pcBinaryImage, ulImageLen)))
    {
        iRetcode = DFU_ERR_VERIFY_FAIL;
    }

    if(pFile)
    {
        fclose(pFile);
    }
    return(iRetcode);
}
