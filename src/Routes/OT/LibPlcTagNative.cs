/*
 * Forwards each IPlcTagNative call directly to the matching libplctag function, which works with
 * int tag handles returned by Create.
 */
using libplctag.NativeImport;

namespace TalroTix.Routes.OT
{
    internal sealed partial class LibPlcTagNative : IPlcTagNative
    {
        /// <summary>
        /// One shared instance serves every caller, and the class holds no state of its own.
        /// </summary>
        public static readonly LibPlcTagNative Instance = new LibPlcTagNative();

        public int Create(string attributes, int timeoutMs) => plctag.plc_tag_create(attributes, timeoutMs);

        public int Read(int handle, int timeoutMs) => plctag.plc_tag_read(handle, timeoutMs);

        public int GetSize(int handle) => plctag.plc_tag_get_size(handle);

        public int GetUInt8(int handle, int offset) => plctag.plc_tag_get_uint8(handle, offset);

        public void Destroy(int handle) => plctag.plc_tag_destroy(handle);
    }
}
