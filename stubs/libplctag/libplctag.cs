// Stand-in for libplctag's .NET native import (namespace libplctag.NativeImport), which no registry
// here serves. Only the calls the program makes (LibPlcTagNative). There is no native library
// behind it: creating a tag fails with a status whose text says so, so no tag reaches a PLC.
namespace libplctag.NativeImport
{
    public static class plctag
    {
        /// <summary>The one status this stand-in returns.</summary>
        public const int PLCTAG_ERR_NOT_AVAILABLE = -100;

        public static int plc_tag_create(string attributes, int timeout) => PLCTAG_ERR_NOT_AVAILABLE;

        public static int plc_tag_read(int tag, int timeout) => PLCTAG_ERR_NOT_AVAILABLE;

        public static int plc_tag_write(int tag, int timeout) => PLCTAG_ERR_NOT_AVAILABLE;

        public static int plc_tag_get_size(int tag) => PLCTAG_ERR_NOT_AVAILABLE;

        public static int plc_tag_get_uint8(int tag, int offset) => 0;

        public static int plc_tag_set_uint8(int tag, int offset, byte value) => PLCTAG_ERR_NOT_AVAILABLE;

        public static int plc_tag_destroy(int tag) => 0;

        public static string plc_tag_decode_error(int err) => err == PLCTAG_ERR_NOT_AVAILABLE
            ? "the libplctag native library is not available in this build (stand-in)"
            : $"libplctag status {err}";
    }
}
