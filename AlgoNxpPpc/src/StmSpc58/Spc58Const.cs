/*
 * Address map, ID masks, block type codes and SSCM register addresses for the SPC58 parts.
 */
namespace AlgoNxpPpc.StmSpc58
{
    public static class Spc58Const
    {
        /// <summary>
        /// ANDing an ID code with 0x300FFF keeps bits 0-11 and bits 20-21; a match with
        /// IDCODE_TECH_ID then checks those bits, and the shifts below position the family and
        /// subfamily fields.
        /// </summary>
        public const uint IDCODE_TECH_ID_MASK   =   0x300FFF;
        public const uint IDCODE_TECH_ID        =   0x100041;
        public const uint IDCODE_FAMID_SHIFT    =   17;
        public const uint IDCODE_SUBFAM_ID_SHIFT =  12;

        public const uint SPC58G_RAM_START_ADDRESS = 0x400A8000;
        public const uint SPC58N_RAM_START_ADDRESS = 0x40080000;

        public const uint MIDR1_PARTNUM_SPC58N = 22680;
        public const uint MIDR1_PARTNUM_SPC582B = 22593;

        public const uint FLASH_SLICE_SIZE =    0x1000;
        /// <summary>
        /// The 16 KB UTEST area starting here holds 16384 / 16 = 1024 records.
        /// </summary>
        public const long UTEST_START_ADDRESS = 0x0040_0000;
        public const uint UTEST_RECORD_SIZE = 16;

        public const long HSM_CODE_START_ADDRESS = 0x60_C000;
        public const long HSM_DATA_START_ADDRESS = 0x680000;

        public const long DATA_FLASH_START_ADDRESS = 0x80_0000;
        /// <summary>
        /// Adding CODE_FLASH_SIZE gives 0xFC0000 + 0x40000 = 0x1000000, exactly where LARGE_FLASH_1
        /// starts.
        /// </summary>
        public const long CODE_FLASH_START_ADDRESS = 0xFC_0000; // for SPC58Nxxx

        /// <summary>
        /// These starts are 0x200000 apart, except LARGE_FLASH_2 to LARGE_FLASH_3, which is
        /// 0x1C0000.
        /// </summary>
        public const long LARGE_FLASH_1_START_ADDRESS = 0x0100_0000;
        public const long LARGE_FLASH_2_START_ADDRESS = 0x0120_0000;
        public const long LARGE_FLASH_3_START_ADDRESS = 0x013C_0000;
        public const long LARGE_FLASH_4_START_ADDRESS = 0x015C_0000;
        public const long LARGE_FLASH_5_START_ADDRESS = 0x017C_0000;

        public const uint UTEST_SIZE = 16*1024;

        public const uint CODE_FLASH_SIZE = 0x40000; // 256 Kbytes

        public const byte C55_BLOCK_LOW = 0x00;
        public const byte C55_BLOCK_MID = 0x01;
        public const byte C55_BLOCK_HIGH = 0x02;
        public const byte C55_BLOCK_LARGE_FIRST = 0x03;
        public const byte C55_BLOCK_LARGE_SECOND = 0x04;
        public const byte C55_BLOCK_UTEST = 0x05;

        public const uint SSCM_BASE_ADDRESS = 0xF7FF_8000;
        /// <summary>
        /// The SSCM registers sit at offsets 0x00, 0x20, 0x28, 0x30 and 0x34 from the base, so the
        /// status register shares the base address.
        /// </summary>
        public const uint SSCM_STATUS_AND_MEMCFG_ADDRESS = 0xF7FF_8000;
        public const uint SSCM_UOPS_ADDRESS = 0xF7FF_8020;
        public const uint SSCM_PSA_ADDRESS  = 0xF7FF_8028;
        public const uint SSCM_HSA_ADDRESS = 0xF7FF_8030;
        public const uint SSCM_LCSTAT_ADDRESS = 0xF7FF_8034;

        /// <summary>
        /// The UOPS mask keeps bit 0 only; the LCSTAT mask keeps the low three bits, giving values
        /// 0 to 7.
        /// </summary>
        public const uint SSCM_UOPS_HSE_MASK = 0x01;
        public const uint SSCM_LCSTAT_LC_MASK = 0x07;
    }
}
