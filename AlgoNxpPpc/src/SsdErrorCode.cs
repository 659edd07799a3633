using System;

namespace AlgoNxpPpc
{
    /// <summary>
    /// Bit flags, one bit each, so several can be set at once and must be tested with a mask.
    /// </summary>
    public enum SsdErrorCode : uint
    {
        C55_ERROR_ALIGNMENT   =  0x00000001U,     /* Alignment Error */
        C55_ERROR_ENABLE      =  0x00000002U,     /* Flash Module Access error */
        C55_ERROR_BUSY        =  0x00000004U,     /* Flash Module busy */
        C55_ERROR_PGOOD       =  0x00000008U,     /* Program Good Flag bit */
        C55_ERROR_EGOOD       =  0x00000010U,     /* Erase Good Flag bit */
        C55_ERROR_NOT_BLANK   =  0x00000020U,     /* Blank Check error */
        C55_ERROR_VERIFY      =  0x00000040U,     /* Verify error */
        C55_ERROR_BLOCK_INDICATOR = 0x00000080U,  /* Block Indicator Set / Erase error */
        C55_ERROR_ALTERNATE   =  0x00000100U,     /* Alternate Block Access error */
        C55_ERROR_FACTORY_OP   = 0x00000200U,     /* Factory Region Operation error */
        C55_ERROR_MISMATCH     = 0x00000400U,     /* Block Type mismatch */
        C55_ERROR_NO_BLOCK     = 0x00000800U,     /* No block identifier found */
        C55_ERROR_ADDR_SEQ    =  0x00001000U,     /* Address Sequence error */
        C55_ERROR_MARGIN_LEVEL  = 0x00002000U,    /* Margin Level error */
        C55_ERROR_ERASE_OPTION  = 0x00004000U,    /* Erase Option error */
        /// <summary>
        /// Highest flag is bit 15, so all codes fit in the low 16 bits.
        /// </summary>
        C55_ERROR_MODE_OP       = 0x00008000U     /* Program or Erase Mode Operation */
    }
}
