/*
 * A stand-in for Windows CE's coredll.dll and the handheld's "BCR0:" barcode driver, so that
 * H1xSDK's own code runs on Linux under Mono. It is not the real system and no real device is
 * reached. Built by gcc into libcoredll.so beside the assemblies, where Mono finds it for
 * [DllImport("coredll.dll")]. It exports just the functions that NativeWin32 declares.
 *
 * One device a process, held in the state below. Its structs mirror the layouts that Mono
 * marshals for BarcodeService's classes (each ByValTStr is a single-byte string).
 * - The scan window: each trigger press, while the reader is on, reads the next line of the text
 *   file named by the environment variable BCR0_SCANS, one barcode a line.
 * - The option file starts as the file named by BCR0_OPTIONS, else BCR0.bcr in the working folder.
 * - A firmware update reports each step by calling the window procedure that SetWindowLong kept
 *   for BCR_FW.hWnd, on the caller's thread, as SendMessage would: the stand-in cannot post into
 *   Mono's message queue.
 */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef int BOOL;
typedef uint32_t DWORD;
typedef void *HANDLE;
typedef int (*WNDPROC)(void *hWnd, DWORD msg, DWORD wParam, int lParam);

#define TRUE 1
#define FALSE 0
#define INVALID_HANDLE_VALUE ((HANDLE)(intptr_t)-1)
#define DEVICE_HANDLE ((HANDLE)(intptr_t)1)
#define EVENT_HANDLE ((HANDLE)(intptr_t)2)
#define GWL_WNDPROC (-4)
#define WAIT_FAILED 0xFFFFFFFFu
#define EVENT_RESET 2
#define EVENT_SET 3

/* As BarcodeService.CTL_CODE packs them: FILE_DEVICE_BARCODE, METHOD_BUFFERED, FILE_ANY_ACCESS. */
#define CTL_CODE(function) ((0x800Cu << 16) | ((function) << 2))
#define IOCTL_TRIGGER CTL_CODE(0x800)
#define IOCTL_UPDATE_FIRMWARE CTL_CODE(0x804)
#define IOCTL_GET_STATUS CTL_CODE(0x805)
#define IOCTL_GET_EVENTNAME CTL_CODE(0x806)
#define IOCTL_UPDATE_SETTING CTL_CODE(0x807)
#define IOCTL_SETPWD CTL_CODE(0x808)
#define IOCTL_CANCEL_UPDATE CTL_CODE(0x809)
#define IOCTL_CUSTOM_SETOPTIONS CTL_CODE(0x80D)
#define IOCTL_SET_DEFAULT CTL_CODE(0x80E)
#define IOCTL_CUSTOM_GETOPTIONS CTL_CODE(0x80F)
#define IOCTL_GET_ALL_PARAMETERS CTL_CODE(0x816)

#define MASK_SOUND_FILE 0x02
#define MASK_BCTYPE 0x04
#define MASK_TRIGGER_KEY 0x08
#define MASK_READ_MODE 0x10
#define MASK_MODULE_ENABLE 0x20
#define MASK_SOUND_ENABLE 0x40
#define MASK_KEYHOOK_ENABLE 0x80
#define MASK_ALL 0x1FF

#define SUCCESS 1
#define ERR_CHANGE_PWD 13
#define ERR_FILE_DOES_NOT_EXIST 0x1B

#define WM_BCR_FW_CMP_PWD 0x464
#define WM_BCR_FW_CHK_FILE 0x465
#define WM_BCR_FW_DWNLD_2ND_LDR 0x466
#define WM_BCR_FW_ERASE_MEM 0x467
#define WM_BCR_FW_DWNLD_MAIN_PROG 0x468
#define WM_BCR_FW_PROGRESS 0x469
#define WM_BCR_FW_UPD_RESULT 0x46A

#define FWFINAL_SUCCESS 0
#define FWFINAL_WRONG_PASSWORD 2
#define FWFINAL_FILE_OPEN_FAILED 3
#define FWFINAL_INVALID_FIRMWARE 4
#define FWFINAL_CANCELLED 8

#define MAX_PATH 260
#define MAX_PASS 12

/* The device's own values: MODULE_2D, KEY_START, RM_SINGLE, on and off. */
#define MODULE_2D 2
#define KEY_START 5
#define RM_SINGLE 1
#define ON 1
#define OFF 0
/* UPC, EAN, Code 39, Codabar, Interleaved, Code 128, Code 93, RSS, DataMatrix, Aztec, QR, PDF417 */
#define SUPPORTED_TYPES 0x0AA58057u
#define VERSION "STUB-BCR0 1.00"
#define PASSWORD "123456"
#define EVENT_NAME "BCR0_READ_EVENT"

typedef struct
{
    DWORD Size;
    DWORD Mask;
    uint8_t ModuleVersion[20];
    char GoodSoundFile[MAX_PATH];
    DWORD BarcodeType;
    DWORD TriggerKey;
    DWORD ReadMode;
    DWORD ModuleEnable;
    DWORD GoodReadSound;
    DWORD KeyboardHook;
    DWORD BcrModuleType;
    DWORD BarCodeTypeSupport;
} BCR_STATUS;

typedef struct
{
    void *hWnd;
    char UpdateFile[MAX_PATH];
    char Password[MAX_PASS + 1];
} BCR_FW;

typedef struct
{
    DWORD dwSize;
    DWORD dwMask;
    char szOPFile[MAX_PATH];
    uint8_t szOPString[256];
} BCR_CustomOptionSetting;

typedef struct
{
    char szOldPassword[MAX_PASS + 1];
    char szNewPassword[MAX_PASS + 1];
} BCR_SET_PW;

typedef struct
{
    char *pBuff;
    DWORD dwBuffLen;
    DWORD bSuccess;
} BCR_Param_Buff;

static struct
{
    int started;
    int open;
    BCR_STATUS status;
    char password[MAX_PASS + 1];
    char optionFile[MAX_PATH];
    char options[4096];
    char scanFile[MAX_PATH];
    long scanLine;
    char readData[256];
    size_t readLength;
    int cancel;
} device;

static struct
{
    void *hWnd;
    WNDPROC proc;
} windows[16];

static pthread_mutex_t eventLock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t eventChanged = PTHREAD_COND_INITIALIZER;
static int eventSignalled;

static int name_is(const uint16_t *name, const char *ascii)
{
    if (name == NULL)
        return 0;
    while (*ascii != '\0' && *name == (uint16_t)(unsigned char)*ascii)
    {
        name++;
        ascii++;
    }
    return *name == 0 && *ascii == '\0';
}

/* Copies a path, turning one separator into the other: the library's paths use backslashes. */
static void copy_path(char *path, const char *from, size_t size, char separator, char replacement)
{
    snprintf(path, size, "%s", from);
    for (char *c = path; *c != '\0'; c++)
        if (*c == separator)
            *c = replacement;
}

static void set_defaults(void)
{
    BCR_STATUS *s = &device.status;
    s->BarcodeType = SUPPORTED_TYPES;
    s->TriggerKey = KEY_START;
    s->ReadMode = RM_SINGLE;
    s->ModuleEnable = ON;
    s->GoodReadSound = ON;
    s->GoodSoundFile[0] = '\0';
    s->KeyboardHook = OFF;
}

static void start_device(void)
{
    const char *options = getenv("BCR0_OPTIONS");
    char folder[MAX_PATH];

    strncpy((char *)device.status.ModuleVersion, VERSION, sizeof device.status.ModuleVersion);
    device.status.BcrModuleType = MODULE_2D | ((SUPPORTED_TYPES & 0xFFFFFFu) << 8);
    device.status.BarCodeTypeSupport = SUPPORTED_TYPES >> 24;
    set_defaults();
    strcpy(device.password, PASSWORD);
    if (options == NULL)
        options = "BCR0.bcr";
    if (options[0] == '/' || getcwd(folder, sizeof folder) == NULL)
        snprintf(device.optionFile, sizeof device.optionFile, "%s", options);
    else
        snprintf(device.optionFile, sizeof device.optionFile, "%s/%s", folder, options);
    device.started = 1;
}

static void modify_event(int set)
{
    pthread_mutex_lock(&eventLock);
    eventSignalled = set;
    if (set)
        pthread_cond_broadcast(&eventChanged);
    pthread_mutex_unlock(&eventLock);
}

/* The next line of the scan file becomes the read data. */
static int scan(void)
{
    const char *name = getenv("BCR0_SCANS");
    char line[sizeof device.readData];
    FILE *file;

    if (name == NULL)
        return 0;
    if (strcmp(name, device.scanFile) != 0)
    {
        snprintf(device.scanFile, sizeof device.scanFile, "%s", name);
        device.scanLine = 0;
    }
    file = fopen(name, "r");
    if (file == NULL)
        return 0;
    for (long i = 0; i <= device.scanLine; i++)
    {
        if (fgets(line, sizeof line, file) == NULL)
        {
            fclose(file);
            return 0;
        }
    }
    fclose(file);
    device.scanLine++;
    line[strcspn(line, "\r\n")] = '\0';
    device.readLength = strlen(line);
    memcpy(device.readData, line, device.readLength);
    return 1;
}

static void update_settings(const BCR_STATUS *s)
{
    if (s->Mask & MASK_SOUND_FILE)
        snprintf(device.status.GoodSoundFile, MAX_PATH, "%s", s->GoodSoundFile);
    if (s->Mask & MASK_BCTYPE)
        device.status.BarcodeType = s->BarcodeType;
    if (s->Mask & MASK_TRIGGER_KEY)
        device.status.TriggerKey = s->TriggerKey;
    if (s->Mask & MASK_READ_MODE)
        device.status.ReadMode = s->ReadMode;
    if (s->Mask & MASK_MODULE_ENABLE)
        device.status.ModuleEnable = s->ModuleEnable;
    if (s->Mask & MASK_SOUND_ENABLE)
        device.status.GoodReadSound = s->GoodReadSound;
    if (s->Mask & MASK_KEYHOOK_ENABLE)
        device.status.KeyboardHook = s->KeyboardHook;
}

/* The procedure kept for a window; a slot whose procedure is NULL is free. */
static WNDPROC *window_proc(void *hWnd, int add)
{
    const size_t count = sizeof windows / sizeof windows[0];

    for (size_t i = 0; i < count; i++)
        if (windows[i].proc != NULL && windows[i].hWnd == hWnd)
            return &windows[i].proc;
    for (size_t i = 0; add && i < count; i++)
    {
        if (windows[i].proc == NULL)
        {
            windows[i].hWnd = hWnd;
            return &windows[i].proc;
        }
    }
    return NULL;
}

/* Delivers one message of the update; true when a CANCEL_UPDATE arrived meanwhile. */
static int report(void *hWnd, DWORD msg, DWORD wParam)
{
    WNDPROC *proc = window_proc(hWnd, 0);

    if (proc != NULL)
        (*proc)(hWnd, msg, wParam, 0);
    return device.cancel;
}

static DWORD run_update(const BCR_FW *fw)
{
    char path[MAX_PATH];
    char *chunk;
    long size;
    long chunkSize;
    long sent = 0;
    FILE *file;

    if (report(fw->hWnd, WM_BCR_FW_CMP_PWD, 0))
        return FWFINAL_CANCELLED;
    if (strncmp(fw->Password, device.password, MAX_PASS + 1) != 0)
        return FWFINAL_WRONG_PASSWORD;
    if (report(fw->hWnd, WM_BCR_FW_CHK_FILE, 0))
        return FWFINAL_CANCELLED;
    copy_path(path, fw->UpdateFile, sizeof path, '\\', '/');
    file = fopen(path, "rb");
    if (file == NULL)
        return FWFINAL_FILE_OPEN_FAILED;
    fseek(file, 0, SEEK_END);
    size = ftell(file);
    rewind(file);
    if (size <= 0)
    {
        fclose(file);
        return FWFINAL_INVALID_FIRMWARE;
    }
    if (report(fw->hWnd, WM_BCR_FW_DWNLD_2ND_LDR, 0) || report(fw->hWnd, WM_BCR_FW_ERASE_MEM, 0)
        || report(fw->hWnd, WM_BCR_FW_DWNLD_MAIN_PROG, 0))
    {
        fclose(file);
        return FWFINAL_CANCELLED;
    }
    chunkSize = (size + 3) / 4;
    chunk = malloc(chunkSize);
    while (sent < size)
    {
        size_t read = fread(chunk, 1, chunkSize, file);
        if (read == 0)
            break;
        sent += (long)read;
        if (report(fw->hWnd, WM_BCR_FW_PROGRESS, (DWORD)(sent * 100 / size)))
            break;
    }
    free(chunk);
    fclose(file);
    if (device.cancel)
        return FWFINAL_CANCELLED;
    return sent == size ? FWFINAL_SUCCESS : FWFINAL_INVALID_FIRMWARE;
}

static void write_parameters(BCR_Param_Buff *param)
{
    const BCR_STATUS *s = &device.status;
    int length = snprintf(param->pBuff, param->dwBuffLen,
        "ModuleVersion=%.20s\r\nBcrModuleType=%u\r\nBarCodeTypeSupport=%u\r\nBarcodeType=%u\r\n"
        "TriggerKey=%u\r\nReadMode=%u\r\nModuleEnable=%u\r\nGoodReadSound=%u\r\nGoodSoundFile=%s\r\n"
        "KeyboardHook=%u\r\n%s",
        (const char *)s->ModuleVersion, s->BcrModuleType, s->BarCodeTypeSupport, s->BarcodeType,
        s->TriggerKey, s->ReadMode, s->ModuleEnable, s->GoodReadSound, s->GoodSoundFile,
        s->KeyboardHook, device.options);

    if (length < 0)
        length = 0;
    if ((DWORD)length >= param->dwBuffLen)
        length = param->dwBuffLen > 0 ? (int)param->dwBuffLen - 1 : 0;
    param->dwBuffLen = (DWORD)length;
    param->bSuccess = 1;
}

static DWORD set_options(const BCR_CustomOptionSetting *setting)
{
    char path[MAX_PATH];
    FILE *file;
    size_t length;

    copy_path(path, setting->szOPFile, sizeof path, '\\', '/');
    file = fopen(path, "rb");
    if (file == NULL)
        return ERR_FILE_DOES_NOT_EXIST;
    length = fread(device.options, 1, sizeof device.options - 1, file);
    device.options[length] = '\0';
    fclose(file);
    snprintf(device.optionFile, sizeof device.optionFile, "%s", path);
    return 1;
}

HANDLE CreateFile(const uint16_t *lpFileName, DWORD dwDesiredAccess, DWORD dwShareMode, void *lpSecurityAttributes,
    DWORD dwCreationDisposition, DWORD dwFlagsAndAttributes, HANDLE hTemplateFile)
{
    if (!name_is(lpFileName, "BCR0:"))
        return INVALID_HANDLE_VALUE;
    if (!device.started)
        start_device();
    device.open = 1;
    return DEVICE_HANDLE;
}

BOOL CloseHandle(HANDLE hObject)
{
    if (hObject == DEVICE_HANDLE)
        device.open = 0;
    return hObject == DEVICE_HANDLE || hObject == EVENT_HANDLE;
}

BOOL DeviceIoControl(HANDLE hDevice, DWORD dwIoControlCode, void *lpInBuffer, DWORD nInBufferSize, void *lpOutBuffer,
    DWORD nOutBufferSize, DWORD *lpBytesReturned, void *lpOverlapped)
{
    DWORD result = SUCCESS;

    if (hDevice != DEVICE_HANDLE || !device.open)
        return FALSE;

    switch (dwIoControlCode)
    {
    case IOCTL_GET_EVENTNAME:
    {
        uint16_t *name = lpOutBuffer;
        DWORD i = 0;
        for (; EVENT_NAME[i] != '\0' && (i + 2) * 2 <= nOutBufferSize; i++)
            name[i] = (uint16_t)EVENT_NAME[i];
        name[i] = 0;
        *lpBytesReturned = (i + 1) * 2;
        return TRUE;
    }
    case IOCTL_GET_STATUS:
        if (nOutBufferSize < sizeof(BCR_STATUS))
            return FALSE;
        device.status.Size = sizeof(BCR_STATUS);
        device.status.Mask = MASK_ALL;
        memcpy(lpOutBuffer, &device.status, sizeof(BCR_STATUS));
        *lpBytesReturned = sizeof(BCR_STATUS);
        return TRUE;
    case IOCTL_UPDATE_SETTING:
        update_settings(lpInBuffer);
        break;
    case IOCTL_TRIGGER:
        if (*(DWORD *)lpInBuffer == 2 && device.status.ModuleEnable == ON && scan())
            modify_event(1);
        break;
    case IOCTL_UPDATE_FIRMWARE:
    {
        BCR_FW fw = *(BCR_FW *)lpInBuffer;
        device.cancel = 0;
        report(fw.hWnd, WM_BCR_FW_UPD_RESULT, run_update(&fw));
        device.cancel = 0;
        break;
    }
    case IOCTL_CANCEL_UPDATE:
        device.cancel = 1;
        break;
    case IOCTL_SET_DEFAULT:
        set_defaults();
        break;
    case IOCTL_CUSTOM_GETOPTIONS:
    {
        BCR_CustomOptionSetting *setting = lpOutBuffer;
        memset(setting, 0, sizeof *setting);
        setting->dwSize = sizeof *setting;
        setting->dwMask = 1;
        copy_path(setting->szOPFile, device.optionFile, MAX_PATH, '/', '\\');
        *lpBytesReturned = sizeof *setting;
        return TRUE;
    }
    case IOCTL_CUSTOM_SETOPTIONS:
        result = set_options(lpInBuffer);
        break;
    case IOCTL_SETPWD:
    {
        const BCR_SET_PW *pw = lpInBuffer;
        result = ERR_CHANGE_PWD;
        if (strncmp(pw->szOldPassword, device.password, MAX_PASS + 1) == 0)
        {
            snprintf(device.password, sizeof device.password, "%s", pw->szNewPassword);
            result = SUCCESS;
        }
        break;
    }
    case IOCTL_GET_ALL_PARAMETERS:
        write_parameters(lpOutBuffer);
        *lpBytesReturned = sizeof(BCR_Param_Buff);
        return TRUE;
    default:
        return FALSE;
    }

    *(DWORD *)lpOutBuffer = result;
    *lpBytesReturned = sizeof(DWORD);
    return TRUE;
}

BOOL ReadFile(HANDLE hFile, void *lpBuffer, int nNumberOfBytesToRead, DWORD *lpNumberOfBytesRead, void *lpOverlapped)
{
    size_t length = device.readLength;

    if (hFile != DEVICE_HANDLE || !device.open)
        return FALSE;
    if (length > (size_t)nNumberOfBytesToRead)
        length = (size_t)nNumberOfBytesToRead;
    memcpy(lpBuffer, device.readData, length);
    device.readLength = 0;
    *lpNumberOfBytesRead = (DWORD)length;
    return TRUE;
}

intptr_t SetWindowLong(void *hWnd, int nIndex, intptr_t dwNewLong)
{
    WNDPROC *proc = window_proc(hWnd, dwNewLong != 0);
    intptr_t old;

    if (nIndex != GWL_WNDPROC || proc == NULL)
        return 0;
    old = (intptr_t)*proc;
    *proc = (WNDPROC)dwNewLong;
    return old;
}

int CallWindowProc(intptr_t lpPrevWndFunc, void *hWnd, DWORD msg, DWORD wParam, int lParam)
{
    if (lpPrevWndFunc == 0)
        return 0;
    return ((WNDPROC)lpPrevWndFunc)(hWnd, msg, wParam, lParam);
}

/* Opens the driver's named manual-reset event; other names are not served. */
HANDLE CreateEvent(void *lpEventAttributes, BOOL bManualReset, BOOL bInitialState, const uint16_t *lpName)
{
    return name_is(lpName, EVENT_NAME) ? EVENT_HANDLE : NULL;
}

BOOL EventModify(HANDLE hEvent, DWORD func)
{
    if (hEvent != EVENT_HANDLE || (func != EVENT_SET && func != EVENT_RESET))
        return FALSE;
    modify_event(func == EVENT_SET);
    return TRUE;
}

DWORD WaitForSingleObject(HANDLE hHandle, DWORD dwMilliseconds)
{
    if (hHandle != EVENT_HANDLE)
        return WAIT_FAILED;
    pthread_mutex_lock(&eventLock);
    while (!eventSignalled)
        pthread_cond_wait(&eventChanged, &eventLock);
    pthread_mutex_unlock(&eventLock);
    return 0;
}
