/*
 * Mode codes and byte offsets that define the layout of a 128-byte parameter buffer and a result
 * buffer; every offset is a multiple of 4, so each field is one 32-bit word.
 */
using System;

namespace AlgoNxpPpc
{
    public static class FdConst
    {
        // Free for extension if necessary
        public const UInt32 IdleMode = 0x0000;
        /// <summary>
        /// Each non-idle mode repeats one hex digit in its upper three nibbles and keeps the low
        /// nibble zero, e.g. 0x5550 for erase.
        /// </summary>
        public const UInt32 ReadMode = 0x1110;
        public const UInt32 BlankCheckMode = 0x2220;
        public const UInt32 VerifyMode = 0x3330;
        public const UInt32 EraseMode = 0x5550;
        public const UInt32 ProgramMode = 0x6660;

        // Free for extension if necessary

        // Parameter size
        public const int ParamBufferSize = 128;

        // Parameter offset
        public const int FlashRegBaseOffset = 0;
        public const int MainArrayBaseOffset = 4;
        public const int PageSizeOffset = 12;
        public const int CommandWordOffset = 16;
        public const int StartAddressOffset = 20;
        public const int AreaLengthOffset = 24;
        public const int VerifyChecksumOffset = 28;
        public const int BlockTypeOffset = 32;
        public const int SelectedBlockOffset = 36;

        /// <summary>
        /// This fills the gap between MainArrayBaseOffset (4) and PageSizeOffset (12), so parameter
        /// fields run at 4-byte steps from 0 to 40, ending at byte 44 of the 128.
        /// </summary>
        public const int ConfigArrayBaseOffset = 8;
        public const int RamBufferAddressOffset = 40;

        // Output offset
        public const int StatusOffset = 0x00;
        /// <summary>
        /// Result fields run in 4-byte steps from 0x00 to 0x14, six words in all.
        /// </summary>
        public const int FailedAddressOffset = 0x04;
        public const int FailedDataOffset = 0x08;
        public const int FailedSourceOffset = 0x0C;
        public const int AreaCrc32Offset = 0x10;
        public const int VersionOffset = 0x14;

        // Free for extension if necessary
    }
}
