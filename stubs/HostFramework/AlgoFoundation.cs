// Stand-in for the programmer host's libraries AlgoFoundation and ViperExceptions: the error
// codes the project uses and the exception that carries them.
using System;
using AlgoFoundation;

namespace AlgoFoundation
{
    public enum ErrorCodes
    {
        EXCEPTION_ALGO_ERROR_MB_NOT_RESPONDING,
        Api_LoadMemoryFailed,
        Api_ReadMemoryFailed,
        Api_VerifyMemoryFailed,
        Api_WriteMemoryFailed,
        BceProcessFailed,
        DcfProcessFailed,
        PPC_CRC_ERROR,
        PPC_PROGRAM_ERROR,
        PPC_READ_ERROR,
        PPC_VERIFY_ERROR,
        VoltageRailError
    }
}

namespace ViperExceptions
{
    public class ViperException : Exception
    {
        public ViperException(ErrorCodes code, string message)
            : base(message)
        {
            ErrorCode = code;
        }

        public ErrorCodes ErrorCode { get; }
    }
}
