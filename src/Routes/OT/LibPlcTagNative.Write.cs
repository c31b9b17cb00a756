/*
 * Forwards the write-side IPlcTagNative calls straight to libplctag's native functions, returning
 * their status codes and error text unchanged.
 */
using libplctag.NativeImport;

namespace TalroTix.Routes.OT
{
    internal sealed partial class LibPlcTagNative
    {
        public int SetUInt8(int handle, int offset, byte value) => plctag.plc_tag_set_uint8(handle, offset, value);

        public int Write(int handle, int timeoutMs) => plctag.plc_tag_write(handle, timeoutMs);

        public string DecodeError(int status) => plctag.plc_tag_decode_error(status);
    }
}
