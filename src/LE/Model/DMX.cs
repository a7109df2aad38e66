/*
 * Holds the DMX value limits for 8-bit and 16-bit channels and the zero-based address range of one
 * 512-channel universe.
 */
namespace LE.Model
{
    public class DMX
    {
        public const int DMX_MIN = 0x00;
        public const int DMX_MAX = 0xFF;
        public const int DMX_HIDEF_MAX = 0xFFFF;
        public const int DMX_ADDRESS_MIN = 0;
        public const int DMX_ADDRESS_MAX = 511;
        public const int DMX_NB_CHANNELS = 512;
    }


}
