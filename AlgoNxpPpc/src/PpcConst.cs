/*
 * Shared constants: the byte value of blank flash, a unique ID size and an all-sectors selector.
 */
namespace AlgoNxpPpc
{
    public static class PpcConst
    {
        public const byte FLASH_BLANKSTATE = 0xFF;
        public const uint UNIQUE_ID_SIZE = 32;
        public const uint SELECT_ALL_SECTORS = 0xAA;
    }
}
