
/*
 * Status words backed by uint so that they compare directly with 32-bit results; general outcomes
 * use small values and the remaining failures use large distinct values.
 */
using DataIO.Viper.DriverInterface;
using NLog;

namespace AlgoNxpPpc
{
    public enum PpcStatusCode : uint
    {
        STATUS_OK = 0x00000000,
        STATUS_FAIL = 0x00000001,
        STATUS_VERIFY_ERROR = 0x00000005,
        STATUS_CRC_ERROR = 0x00000006,

        STATUS_IR_STS_ERROR = 0xEE010000,
        /// <summary>
        /// Within 0xEE01xxxx, the low byte groups set errors at 0x1x, get errors at 0x2x and
        /// execution errors at 0x3x.
        /// </summary>
        STATUS_SET_GPR_ERROR = 0xEE010010,
        STATUS_SET_SPR_ERROR = 0xEE010011,
        STATUS_SET_ADDRESS_ERROR = 0xEE010012,
        STATUS_GET_GPR_ERROR = 0xEE010020,
        STATUS_GET_SPR_ERROR = 0xEE010021,
        STATUS_GET_ADDRESS_ERROR = 0xEE010022,
        STATUS_CODE_EXEC_ERROR = 0xEE010030,
        STATUS_EXEC_TIMEOUT_ERROR = 0xEE010031,

        STATUS_INVALID = 0xEE000000,
        STATUS_UNKNOWN_CMD_ERROR = 0xDEADBEEF,
        STATUS_FATAL_ERROR = 0xDEADC0DE
    }
}
