/*
 * Status codes returned by the SDK methods. SUCCESS is 1 rather than 0, and the numbers have gaps
 * and mix decimal with hex, so compare results against the named members, never against zero or a
 * range.
 */
namespace H1xSDK
{
    public enum ReturnValues
    {
        SUCCESS = 1,
        ERR_NO_RESPONSE = 2,
        ERR_CONNECT_OBJECT = 4,
        ERR_INIT_BCR = 5,
        ERR_BAROCODE_MODULE_DISABLED = 8,
        ERR_STOP_READ = 11,
        ERR_START_READ = 12,
        ERR_CHANGE_PWD = 13,
        ERR_MENU_SETTINGS = 15,
        ERR_TRIGGER = 16,
        ERR_ILLEGAL_FILE = 0x11,
        ERR_ILLEGAL_CMD = 0x12,
        ERR_FORBIDDEN_CMD = 0x13,
        ERR_TRANSMIT_CMD = 0x14,
        ERR_GET_MODULE_VER = 0x16,
        ERR_GET_IMAGEDATA = 0x17,
        ERR_IMAGE_STATE = 0x18,
        ERR_DEVICE_IO = 0x1A,
        ERR_FILE_DOES_NOT_EXIST = 0x1B,
        ERR_FILE_READ_WRITE = 0x1C,
        ERR_2D_MODULE_ONLY = 29,
        ERR_ALREADY_TAKING_PICTURE = 30,
        ERR_IMAGE_FOLDER_DOES_NOT_EXIST = 31,
        ERR_NO_FILENAME_SET = 32,
        ERR_FILE_EXTENSION = 33,
        ERR_INVALID_PASSWORD = 34,
        ERR_REGISTRY = 35,
        ERR_INVALID_PARAMETER = 36
    }
}
