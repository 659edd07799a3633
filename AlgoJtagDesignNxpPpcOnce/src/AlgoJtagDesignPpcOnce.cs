/*
 * Drives a MicroBlaze program through a mailbox of fixed word registers. Each operation writes its
 * arguments into parameter registers, writes a command code into the command word, and then polls
 * the status word until it reads zero or the poll window ends. Every read and write goes through
 * the injected IAlgoFpgaApi, so the mailbox registers are state shared by all methods, and one
 * operation's parameters must not be written while another is still running.
 * HandshakeWithMbCodeAtStartup checks two handshake codes. InitializeOnce passes the JTAG and
 * opcode settings and returns the JTAG ID. The remaining methods read, write and verify target
 * memory one word at a time, in 1 KB chunks staged in the MicroBlaze data buffer, or by DMA. A
 * nonzero uint result is the last status word read, an error code, or STATUS_BUFFER_SIZE_ERROR.
 */
using System;
using System.Threading;

using AlgoBase;
using AlgoPhy;
using AlgoJtagDesignNxpPpcOnce.Properties;
using AlgoFoundation;
using ViperExceptions;

using NLog;

namespace AlgoJtagDesignNxpPpcOnce
{
    /// <summary>
    /// Keeps no state besides the API and the logger; everything an operation needs is passed
    /// through the mailbox registers in MbRegister, parameters first and the command word last.
    /// </summary>
    public class AlgoJtagDesignPpcOnce : IMicroBlaze
    {
        #region Type defines

        /// <summary>
        /// Shared by all instances; it receives the error-register dumps from MbGetStatusWord and
        /// MbWaitDma.
        /// </summary>
        protected static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The MicroBlaze register bank. Contains MB commands
        /// interface and procedures information.
        /// </summary>
        public class MbRegister
        {
            /// <summary>
            /// Mailbox word addresses descend in steps of 4 from MB_STATUS_WORD; each command reads
            /// its arguments from the parameter words and reports completion in the status word.
            /// </summary>
            public const uint MB_STATUS_WORD            = 0x1FFC;
            public const uint MB_COMMAND_WORD           = 0x1FF8;
            public const uint MB_DATA_LENGTH            = 0x1FF4;
            public const uint MB_ADDRESS                = 0x1FF0;
            public const uint MB_DATA                   = 0x1FEC;
            public const uint MB_TCK_FREQ               = 0x1FE8;
            public const uint MB_PARAM_A                = 0x1FE4;
            public const uint MB_PARAM_B                = 0x1FE0;
            public const uint MB_PARAM_C                = 0x1FDC;
            public const uint MB_PARAM_D                = 0x1FD8;
            public const uint MB_PARAM_E                = 0x1FD4;
            public const uint MB_PARAM_F                = 0x1FD0;

            /// <summary>
            /// Error registers read after a failure: MbGetStatusWord, MbWaitDma and VerifyMem32
            /// report the code, data and address from them.
            /// </summary>
            public const uint MB_ERROR_CODE             = 0x1FBC;
            public const uint MB_ERROR_DATA             = 0x1FB8;
            public const uint MB_ERROR_ADDR             = 0x1FB4;
            public const uint MB_AREA_CRC32             = 0x1FB0;
            /// <summary>
            /// InitializeOnce reads MB_JTAGID after a successful INITIALIZE; the next three words
            /// carry the program counter, stack pointer and timeout for ExecuteFlashDriver and
            /// StartWriteFlashDma.
            /// </summary>
            public const uint MB_JTAGID                 = 0x1FAC;
            public const uint MB_APP_START              = 0x1FA8;
            public const uint MB_SP_SETTING             = 0x1FA4;
            public const uint MB_APP_TIMEOUT            = 0x1FA0;

            /// <summary>
            /// InitializeOnce writes the settings from MB_BAM_OFFSET to MB_STMW_OPCODE. ReadMem32
            /// picks up its result from MB_DEVICE_DATA, and StartWriteFlashDma fills the last three
            /// buffer descriptors.
            /// </summary>
            public const uint MB_BAM_OFFSET             = 0x1F9C;
            public const uint MB_CPUSCR_CTL             = 0x1F98;
            public const uint MB_ORI_OPCODE             = 0x1F94;
            public const uint MB_LHZU_OPCODE            = 0x1F90;
            public const uint MB_LWZU_OPCODE            = 0x1F8C;
            public const uint MB_STHU_OPCODE            = 0x1F88;
            public const uint MB_STWU_OPCODE            = 0x1F84;
            public const uint MB_STMW_OPCODE            = 0x1F80;
            public const uint MB_DEVICE_DATA            = 0x1F7C;
            public const uint MB_PARAM_START            = 0x1F78;
            public const uint MB_DATA_START             = 0x1F74;
            public const uint MB_DATABUF_LEN            = 0x1F70;

            /// <summary>
            /// Values the MicroBlaze program places in the status word during startup;
            /// HandshakeWithMbCodeAtStartup expects HS_CODE1 first and HS_CODE2 after the
            /// GET_DEBUG_LOG command.
            /// </summary>
            public const uint HS_CODE1 = 302011818;
            public const uint HS_CODE2 = 1728096853;
            public const uint DEAD_CODE = 0xDEADC0DE;
        }

        // Byte code MicroBlaze commands
        private class MbCommands
        {
            /// <summary>
            /// Command codes written to MB_COMMAND_WORD once a command's parameters are in place;
            /// GET_DEBUG_LOG also triggers the second startup handshake.
            /// </summary>
            public const uint GET_DEBUG_LOG                     = 0x0F;
            public const uint INITIALIZE                        = 0x11;
            public const uint INITIALIZE_WITH_PW                = 0x12;

            // Data access
            public const uint READ_MEM32                        = 0x1A;
            public const uint WRITE_MEM32                       = 0x1B;
            public const uint VERIFY_MEM32                      = 0x1C;

            /// <summary>
            /// INIT_RAM and INIT_MMU take their arguments in the PARAM registers, while the three
            /// NEXUS codes move data through the buffer at MB_DATA_BUFFER_START_ADDRESS.
            /// </summary>
            public const uint INIT_RAM                          = 0x20;
            public const uint INIT_MMU                          = 0x21;
            public const uint NEXUS_WRITE                       = 0x22;
            public const uint NEXUS_READ                        = 0x23;
            public const uint NEXUS_VERIFY                      = 0x24;
            public const uint EXEC_FLASH_DRIVER                 = 0x25;

            // Dma related commands.
            public const uint WRITE_FLASH_DMA                   = 0x42;
            /// <summary>
            /// The write, verify and dummy DMA commands are only confirmed through the command
            /// word, while READ_FLASH_DMA and WAIT4DM poll the status word.
            /// </summary>
            public const uint READ_FLASH_DMA                    = 0x43;
            public const uint VERIFY_FLASH_DMA                  = 0x44;
            public const uint WAIT4DM                           = 0x4A;

            // Debugging commands.
            public const uint DUMMY_DMA_OP                      = 0xdd;
        }

        /// <summary>
        /// Returned by the host-side length checks when areaLength exceeds the caller's buffer,
        /// before any mailbox register is written.
        /// </summary>
        public enum MbStatusCodes : uint
        {
            // Buffer size exceeds code limit.
            STATUS_BUFFER_SIZE_ERROR                            = 0xE5000020,
        }

        #endregion

        /// <summary>
        /// Contains all MicroBlaze API calls.
        /// </summary>
        private readonly IAlgoFpgaApi _api;

        #region AlgoJtagDesignPpcOnce

        /// <summary>
        /// Stores the API through which this instance makes every mailbox read, mailbox write and
        /// DMA transfer.
        /// </summary>
        public AlgoJtagDesignPpcOnce(IAlgoFpgaApi api)
        {
            _api = api;
        }

        /// <summary>
        /// Returns the byte code held in the project resources as SdkJtagDesignPpcOnce.
        /// </summary>
        public byte[] GetByteCode()
        {
            return Resources.SdkJtagDesignPpcOnce;
        }

        /// <summary>
        /// Checks the MicroBlaze's status word. Reads the data
        /// from status word at 0x1FFC.
        /// </summary>
        /// <returns>Status word of MicroBlaze</returns>
        public uint MbGetStatusWord(long timeoutMs = 100, bool logOn = false)
        {
            // Starting at busy means a loop that never runs still reports 1; for example,
            // timeoutMs = -1 gives cnt = 0.
            uint retVal = 1;    // 1 == busy
            int pollInterval = 1;
            // Allows one read per millisecond plus one. The default 100 gives up to 101 reads with
            // 1 ms sleeps in between, and 0 gives a single read with no sleep. Thread.Sleep can
            // last longer than asked, so the real wait can exceed timeoutMs.
            long cnt = timeoutMs / pollInterval + 1;
            for (int i = 0; i < cnt; i++)
            {
                retVal = _api.MBReadMemory(MbRegister.MB_STATUS_WORD);
                if (retVal == 0)
                {
                    // The first zero ends polling; zero means the command completed with no status
                    // reported.
                    break;
                }
                else
                {
                    Thread.Sleep(pollInterval);
                }
            }

            // Only on failure, and only when asked, the three error registers are dumped to the
            // log; the value returned is still the status word, not the error code.
            if (logOn && retVal != 0)
            {
                uint errCode = _api.MBReadMemory(MbRegister.MB_ERROR_CODE);
                uint errDat = _api.MBReadMemory(MbRegister.MB_ERROR_DATA);
                uint errAddr = _api.MBReadMemory(MbRegister.MB_ERROR_ADDR);
                Logger.Info($" ### retVal: 0x{retVal:X8}, err_code: 0x{errCode:X8} ###");
                Logger.Info($" ### err_dat: 0x{errDat:X8}, err_addr: 0x{errAddr:X8} ###");
            }

            // Either 0, or whatever nonzero value was present at the final poll.
            return retVal;
        }

        /// <summary>
        /// Checks the MicroBlaze's control word.
        /// </summary>
        public void MbGetControlWord(long timeoutMs = 100)
        {
            // Polls the command word instead of the status word, with the same read count as
            // MbGetStatusWord (101 reads for the default 100 ms), until it reads zero.
            uint retVal = 1;    // 1 == busy
            int pollInterval = 1;
            long cnt = timeoutMs / pollInterval + 1;
            for (int i = 0; i < cnt; i++)
            {
                retVal = _api.MBReadMemory(MbRegister.MB_COMMAND_WORD);
                if (retVal == 0)
                {
                    break;
                }
                else
                {
                    Thread.Sleep(pollInterval);
                }
            }

            // A command word still nonzero after the window raises an exception instead of
            // returning a code, which is how the Start methods, which return nothing, report a
            // command that was not taken up.
            if (retVal != 0)
            {
                throw new ViperException(
                    ErrorCodes.EXCEPTION_ALGO_ERROR_MB_NOT_RESPONDING,
                    "MB - DMA initialization failed. ");
            }
        }

        public uint MbWaitDma()
        {
            // Waits up to TIMEOUT_DMA_OPERATION, that is 10001 reads about 1 ms apart, and logs
            // the error registers if the status never reaches zero.
            var retVal = MbGetStatusWord(TIMEOUT_DMA_OPERATION, true);
            // Check for runtime error.
            if (retVal == 0)
            {
                // With a zero status the result becomes the error code register, so 0 is returned
                // only when both the status word and MB_ERROR_CODE are zero; a nonzero status is
                // returned unchanged.
                retVal = _api.MBReadMemory(MbRegister.MB_ERROR_CODE);
                if (retVal != 0)
                {
                    // Read error details from memory.
                    uint errCode = _api.MBReadMemory(MbRegister.MB_ERROR_CODE);
                    // These values are logged only; the returned value stays the error code read
                    // above.
                    uint errDat = _api.MBReadMemory(MbRegister.MB_ERROR_DATA);
                    uint errAddr = _api.MBReadMemory(MbRegister.MB_ERROR_ADDR);
                    Logger.Info($" ### err_code: 0x{errCode:X8}, err_dat: 0x{errDat:X8}, " +
                                $"err_addr: 0x{errAddr:X8} ###");
                }
            }
            return retVal;
        }

        /// <summary>
        /// Both handshake polls read the status word back to back with no sleep, so their limits
        /// are read counts, 20 and then 10, rather than times; either miss throws.
        /// </summary>
        public void HandshakeWithMbCodeAtStartup()
        {
            uint retVal = 0;

            // Check handshake #1 - Wait for byte code to start
            retVal = _api.MBReadMemory(MbRegister.MB_DATA);
            _api.MBReadMemory(MbRegister.MB_PARAM_D);

            // Up to 20 status reads, stopping as soon as HS_CODE1 appears.
            uint pollCnt = 20;
            for (; pollCnt > 0; pollCnt--)
            {
                retVal = _api.MBReadMemory(MbRegister.MB_STATUS_WORD);
                if (retVal == MbRegister.HS_CODE1)
                    break;
            }
            // Checked after the loop because the loop ends the same way whether the code turned up
            // on the last read or never did.
            if (retVal != MbRegister.HS_CODE1)
            {
                throw new ViperException(
                    ErrorCodes.EXCEPTION_ALGO_ERROR_MB_NOT_RESPONDING,
                    $"MB - ByteCode did not start up. Missed 1st HS. ");
            }

            // Write 15 == 0x0F to command register for "Handshake #2"
            _api.MBWriteMemory(MbCommands.GET_DEBUG_LOG, MbRegister.MB_COMMAND_WORD);

            // Check handshake #2 - Wait for cmd to 15 execution.
            pollCnt = 10;
            // After GET_DEBUG_LOG is written, up to 10 reads wait for HS_CODE2.
            for (; pollCnt > 0; pollCnt--)
            {
                retVal = _api.MBReadMemory(MbRegister.MB_STATUS_WORD);
                if (retVal == MbRegister.HS_CODE2)
                    break;
            }
            if (retVal != MbRegister.HS_CODE2)
            {
                throw new ViperException(
                    ErrorCodes.EXCEPTION_ALGO_ERROR_MB_NOT_RESPONDING,
                    $"MB - ByteCode did not react to 2nd HS. ");
            }
            // Clears the command word so it reads zero, the same value MbGetControlWord later
            // waits for after each Start command.
            _api.MBWriteMemory(0, MbRegister.MB_COMMAND_WORD);
        }

        /// <summary>
        /// Writes all twelve settings before the INITIALIZE command, keeping the command word last
        /// as every operation here does; jtagId is changed only when the status comes back zero.
        /// </summary>
        public uint InitializeOnce(uint tckFreq,
                                       uint jtagTapAccessOpCode, uint jtagIrLength, uint initDelay,
                                       uint bamOffset,
                                       uint cpuScrCtlValue,
                                       uint opCodeForORI, uint opCodeForLHZU,
                                       uint opCodeForLWZU, uint opCodeForSTHU,
                                       uint opCodeForSTWU, uint opCodeForSTMW,
                                       ref uint jtagId)
        {
            uint retVal = 0;
            _api.MBWriteMemory(bamOffset, MbRegister.MB_BAM_OFFSET);
            _api.MBWriteMemory(cpuScrCtlValue, MbRegister.MB_CPUSCR_CTL);
            _api.MBWriteMemory(opCodeForORI, MbRegister.MB_ORI_OPCODE);
            _api.MBWriteMemory(opCodeForLHZU, MbRegister.MB_LHZU_OPCODE);
            _api.MBWriteMemory(opCodeForLWZU, MbRegister.MB_LWZU_OPCODE);
            _api.MBWriteMemory(opCodeForSTHU, MbRegister.MB_STHU_OPCODE);
            _api.MBWriteMemory(opCodeForSTWU, MbRegister.MB_STWU_OPCODE);
            _api.MBWriteMemory(opCodeForSTMW, MbRegister.MB_STMW_OPCODE);
            _api.MBWriteMemory(tckFreq, MbRegister.MB_TCK_FREQ);
            _api.MBWriteMemory(jtagTapAccessOpCode, MbRegister.MB_PARAM_A);
            _api.MBWriteMemory(jtagIrLength, MbRegister.MB_PARAM_B);
            _api.MBWriteMemory(initDelay, MbRegister.MB_PARAM_C);

            // Write 17 == 0x11 to command register for initialization
            _api.MBWriteMemory(MbCommands.INITIALIZE, MbRegister.MB_COMMAND_WORD);

            // A fixed 10 ms pause comes before polling. Polling then runs for up to TIMEOUT_1_SEC
            // (1001 reads), with the error registers logged on failure.
            Thread.Sleep(10);
            retVal = MbGetStatusWord(TIMEOUT_1_SEC, true);
            // Check for JtagId.
            if (retVal == 0)
            {
                // Read only on success, so a failed initialization leaves the caller's jtagId as
                // it was.
                jtagId = _api.MBReadMemory(MbRegister.MB_JTAGID);
            }
            return retVal;
        }

        /// <summary>
        /// The address goes in PARAM_A. The word comes back through MB_DEVICE_DATA and is copied to
        /// pReadData32 only when the default 100 ms poll returns 0; otherwise the caller's value is
        /// kept.
        /// </summary>
        public uint ReadMem32(ref uint pReadData32, uint address)
        {
            uint retVal = 0;
            _api.MBWriteMemory(address, MbRegister.MB_PARAM_A);

            // Write 26 == 0x1A to command register to read mem32
            _api.MBWriteMemory(MbCommands.READ_MEM32, MbRegister.MB_COMMAND_WORD);

            // Check completion.
            retVal = MbGetStatusWord();
            if (retVal == 0)
            {
                pReadData32 = _api.MBReadMemory(MbRegister.MB_DEVICE_DATA);
            }
            return retVal;
        }

        /// <summary>
        /// Address, data and mask go to PARAM_A, PARAM_B and PARAM_C, and the status is polled for
        /// the default 100 ms.
        /// </summary>
        public MbApiResponse VerifyMem32(uint address, uint data, uint mask)
        {
            var verifyMem = new MbApiResponse();

            _api.MBWriteMemory(address, MbRegister.MB_PARAM_A);
            _api.MBWriteMemory(data, MbRegister.MB_PARAM_B);
            _api.MBWriteMemory(mask, MbRegister.MB_PARAM_C);

            // Write 28 == 0x1C to command register to verify mem32
            _api.MBWriteMemory(MbCommands.VERIFY_MEM32, MbRegister.MB_COMMAND_WORD);

            // Check completion.
            uint retVal = MbGetStatusWord();
            // Any nonzero status counts as a failure, including a value still present when the
            // poll window ran out.
            verifyMem.Fail = retVal != 0;
            if (verifyMem.Fail)
            {
                // ResponseValue holds MB_ERROR_CODE rather than the status word; the message
                // reports MB_ERROR_ADDR as the address and MB_ERROR_DATA as the actual value.
                verifyMem.ResponseValue = _api.MBReadMemory(MbRegister.MB_ERROR_CODE);
                uint errDat = _api.MBReadMemory(MbRegister.MB_ERROR_DATA);
                uint errAddr = _api.MBReadMemory(MbRegister.MB_ERROR_ADDR);

                verifyMem.ResponseString = $"VerifyMem32 failed at address 0x{errAddr:X8}. " +
                                            $"Actual value=0x{errDat:X8} ";
            }

            return verifyMem;
        }

        /// <summary>
        /// Follows the same pattern as ReadMem32, with the address in PARAM_A and the data in
        /// PARAM_B; the raw status word is returned, 0 on success.
        /// </summary>
        public uint WriteMem32(uint address, uint data)
        {
            _api.MBWriteMemory(address, MbRegister.MB_PARAM_A);
            _api.MBWriteMemory(data, MbRegister.MB_PARAM_B);

            // Write 27 == 0x1B to command register to write mem32
            _api.MBWriteMemory(MbCommands.WRITE_MEM32, MbRegister.MB_COMMAND_WORD);

            // Check completion.
            return MbGetStatusWord();
        }

        /// <summary>
        /// The four MAS values go to PARAM_A through PARAM_D in order, then INIT_MMU is written;
        /// the status after the default 100 ms poll is returned.
        /// </summary>
        public uint InitializeMmu(uint mas0, uint mas1, uint mas2, uint mas3)
        {
            _api.MBWriteMemory(mas0, MbRegister.MB_PARAM_A);
            _api.MBWriteMemory(mas1, MbRegister.MB_PARAM_B);
            _api.MBWriteMemory(mas2, MbRegister.MB_PARAM_C);
            _api.MBWriteMemory(mas3, MbRegister.MB_PARAM_D);

            // Write 33 == 0x21 to command register to initialize MMU
            _api.MBWriteMemory(MbCommands.INIT_MMU, MbRegister.MB_COMMAND_WORD);

            // Check completion.
            return MbGetStatusWord();
        }

        /// <summary>
        /// Start address and byte count go to PARAM_A and PARAM_B. Only the default 100 ms is
        /// polled, so if the status is not zero by then, the nonzero value comes back.
        /// </summary>
        public uint InitializeRam(uint ramStartAddress, uint sizeInBytes)
        {
            _api.MBWriteMemory(ramStartAddress, MbRegister.MB_PARAM_A);
            _api.MBWriteMemory(sizeInBytes, MbRegister.MB_PARAM_B);

            // Write 0x20 == 32 to command register to initialize RAM
            _api.MBWriteMemory(MbCommands.INIT_RAM, MbRegister.MB_COMMAND_WORD);

            // Check completion.
            return MbGetStatusWord();
        }

        /// <summary>
        /// The timeout is passed to the MicroBlaze program unchanged and also sets how long the
        /// host polls.
        /// </summary>
        public uint ExecuteFlashDriver(uint programCounterSetting, 
                                             uint stackPointerSetting, 
                                             uint timeout)
        {
            _api.MBWriteMemory(programCounterSetting, MbRegister.MB_APP_START);
            _api.MBWriteMemory(stackPointerSetting, MbRegister.MB_SP_SETTING);
            _api.MBWriteMemory(timeout, MbRegister.MB_APP_TIMEOUT);

            // Write 0x25 == 37 to command register to execute flash driver
            _api.MBWriteMemory(MbCommands.EXEC_FLASH_DRIVER, MbRegister.MB_COMMAND_WORD);

            // Above TIMEOUT_1_SEC the host polls for timeout / 10 ms, so 5000 gives a 500 ms
            // window (501 reads). Values up to 1000, and by integer division 1001 to 1009 as well,
            // end with a 100 ms window.
            if (timeout > TIMEOUT_1_SEC)
            {
                return MbGetStatusWord(timeout / 10);
            }
            else
            {
                return MbGetStatusWord();
            }
        }

        /// <summary>
        /// The data buffer starts at MicroBlaze address 0x20 and holds at most 1024 bytes, so it
        /// spans 0x20 to 0x41F; longer transfers are split into 1 KB chunks.
        /// </summary>
        public const uint MB_DATA_BUFFER_START_ADDRESS  = 0x20;
        public const uint MB_DATA_BUFFER_MAX_SIZE_1KB   = 1024;

        /// <summary>
        /// Poll windows in milliseconds as MbGetStatusWord counts them, each giving that many polls
        /// plus one.
        /// </summary>
        public const uint TIMEOUT_DMA_OPERATION = 10000;
        public const uint TIMEOUT_100_MSEC = 100;
        public const uint TIMEOUT_1_SEC = 1000;
        public const uint TIMEOUT_5_SEC = 5000;
        public const uint TIMEOUT_10_SEC = 10000;
        public const uint TIMEOUT_15_SEC = 15000;
        public const uint TIMEOUT_100_SEC = 100000;

        /// <summary>
        /// Reads areaLength bytes from areaStartAddress into data in chunks of up to 1 KB staged in
        /// the MicroBlaze buffer. For example, 2500 bytes take three NEXUS_READ commands, of 1024,
        /// 1024 and 452 bytes, at offsets 0, 1024 and 2048. The first nonzero chunk status is
        /// returned at once, and data is then filled only up to the previous chunk.
        /// </summary>
        public uint ReadMemoryNoDma(uint areaStartAddress, uint areaLength, byte[] data)
        {
            // Checked before any register is written, so a short buffer gets
            // STATUS_BUFFER_SIZE_ERROR and the MicroBlaze is not touched.
            if (areaLength > data.Length)
            {
                 return (uint)MbStatusCodes.STATUS_BUFFER_SIZE_ERROR;
            }
            /// Set the MB buffer start address
            _api.MBWriteMemory(MB_DATA_BUFFER_START_ADDRESS, MbRegister.MB_ADDRESS);
            // The buffer address set above stays the same for every chunk, so each chunk is copied
            // out before the next NEXUS_READ refills the buffer.
            uint currPos = 0;
            while (currPos < areaLength)
            {
                // Only the final chunk is shorter: 452 bytes in the 2500-byte example.
                uint transferSize = MB_DATA_BUFFER_MAX_SIZE_1KB;
                if ((areaLength - currPos) < MB_DATA_BUFFER_MAX_SIZE_1KB)
                {
                    transferSize = areaLength - currPos;
                }

                // The target address advances by the bytes already read, while the length register
                // gets only this chunk's size.
                _api.MBWriteMemory(areaStartAddress + currPos, MbRegister.MB_PARAM_A);
                _api.MBWriteMemory(transferSize, MbRegister.MB_DATA_LENGTH);

                // Write 35 == 0x23 to command register for nexus read
                _api.MBWriteMemory(MbCommands.NEXUS_READ, MbRegister.MB_COMMAND_WORD);

                // Check status
                uint retVal = MbGetStatusWord(logOn: true);
                // Each chunk is polled for the default 100 ms with logging.
                if (retVal != 0)
                {
                    return retVal;
                }

                // Buffer words sit 4 bytes apart in MicroBlaze address space, so a full 1024-byte
                // chunk takes 256 reads, from 0x20 to 0x41C.
                for (uint i = 0; i < transferSize; i += 4)
                {
                    // Each buffer word is unpacked low byte first. For example, 0x44332211 becomes
                    // the bytes 11 22 33 44; bytes past the chunk's end are not stored.
                    uint bufferWord = _api.MBReadMemory(MB_DATA_BUFFER_START_ADDRESS + i);
                    data[currPos + i] = (byte)(bufferWord & 0xFF);
                    // The guards matter only for a partial last word; a 6-byte chunk reads two
                    // words, keeping four bytes of the first and two of the second.
                    if (i + 1 < transferSize)
                        data[currPos + i + 1] = (byte)((bufferWord & 0xFF00) >> 8);
                    if (i + 2 < transferSize)
                        data[currPos + i + 2] = (byte)((bufferWord & 0xFF0000) >> 16);
                    if (i + 3 < transferSize)
                        data[currPos + i + 3] = (byte)((bufferWord & 0xFF000000) >> 24);
                }

                currPos += transferSize;
            }
            // Reached only when every chunk returned status 0, which includes an area of length 0.
            return 0;
        }

        /// <summary>
        /// Copies each chunk of up to 1 KB into the MicroBlaze buffer at 0x20 and checks it with
        /// one NEXUS_VERIFY command. Each chunk is polled for up to 2000 ms without logging, and
        /// the first nonzero status ends the loop and is returned.
        /// </summary>
        public uint VerifyMemoryNoDma(uint areaStartAddress, uint areaLength, byte[] data)
        {
            // Stays 0 when areaLength is 0, so an empty area reports success without any command.
            uint retVal = 0;
            if (areaLength > data.Length)
            {
                return (uint)MbStatusCodes.STATUS_BUFFER_SIZE_ERROR;
            }
            // Set once; every chunk reuses the same buffer, and the next chunk is written there
            // only after the previous status has been read.
            _api.MBWriteMemory(MB_DATA_BUFFER_START_ADDRESS, MbRegister.MB_ADDRESS);

            uint current = 0;
            uint remaining = areaLength;
            while (remaining > 0)
            {
                // take data
                uint transferSize = remaining > MB_DATA_BUFFER_MAX_SIZE_1KB ? MB_DATA_BUFFER_MAX_SIZE_1KB : remaining;
                // A fresh array of exactly transferSize bytes, taken from offset current of data,
                // so only this chunk's bytes are written to the buffer.
                byte[] dataTmp = new byte[transferSize];
                Array.Copy(data, current, dataTmp, 0, transferSize);

                // setup 
                _api.MBWriteMemory(areaStartAddress + current, MbRegister.MB_PARAM_A);
                _api.MBWriteMemory(transferSize, MbRegister.MB_DATA_LENGTH);
                // The chunk goes into the buffer before the command word, so address, length and
                // data are all in place when NEXUS_VERIFY is written.
                _api.MBWriteMemory(dataTmp, MB_DATA_BUFFER_START_ADDRESS, transferSize);
                _api.MBWriteMemory(MbCommands.NEXUS_VERIFY, MbRegister.MB_COMMAND_WORD);

                // Check completion.
                retVal = MbGetStatusWord(2000);

                current += transferSize;
                remaining -= transferSize;

                if (retVal != 0)
                {
                    break;
                }
            }
            return retVal;
        }

        /// <summary>
        /// Uses the same chunked loop as VerifyMemoryNoDma, but with NEXUS_WRITE. After a failed
        /// chunk, earlier chunks have already been written to the target and later ones have not.
        /// </summary>
        public uint LoadMemoryNoDma(uint areaStartAddress, uint areaLength, byte[] data)
        {
            uint retVal = 0;

            if (areaLength > data.Length)
            {
                return (uint)MbStatusCodes.STATUS_BUFFER_SIZE_ERROR;
            }
            _api.MBWriteMemory(MB_DATA_BUFFER_START_ADDRESS, MbRegister.MB_ADDRESS);

            uint current = 0;
            uint remaining = areaLength;
            while (remaining > 0)
            {
                // take data
                uint transferSize = remaining > MB_DATA_BUFFER_MAX_SIZE_1KB ? MB_DATA_BUFFER_MAX_SIZE_1KB : remaining;
                byte[] dataTmp = new byte[transferSize];
                Array.Copy(data, current, dataTmp, 0, transferSize);

                // setup 
                _api.MBWriteMemory(areaStartAddress + current, MbRegister.MB_PARAM_A);
                _api.MBWriteMemory(transferSize, MbRegister.MB_DATA_LENGTH);
                // The chunk data is in the buffer before NEXUS_WRITE is written to the command
                // word.
                _api.MBWriteMemory(dataTmp, MB_DATA_BUFFER_START_ADDRESS, transferSize);
                _api.MBWriteMemory(MbCommands.NEXUS_WRITE, MbRegister.MB_COMMAND_WORD);

                // Check completion.
                retVal = MbGetStatusWord(2000);

                current += transferSize;
                remaining -= transferSize;

                if (retVal != 0)
                {
                    break;
                }
            }
            return retVal;
        }

        /// <summary>
        /// Writes the buffer descriptors, program counter, stack pointer, timeout, area address and
        /// length, then WRITE_FLASH_DMA. It returns once the command word reads zero and throws
        /// otherwise. Unlike in ExecuteFlashDriver, the timeout does not change host polling here;
        /// MbWaitDma is the method that polls the status word for TIMEOUT_DMA_OPERATION.
        /// </summary>
        public void StartWriteFlashDma(uint areaStartAddress, uint areaLength,
                                           uint programCounterSetting, uint stackPointerSetting, uint timeout,
                                           uint dataBufferStart, uint dataBufferLength,
                                           uint prmBufferStart)
        {
            _api.MBWriteMemory(prmBufferStart, MbRegister.MB_PARAM_START);
            _api.MBWriteMemory(dataBufferStart, MbRegister.MB_DATA_START);
            _api.MBWriteMemory(dataBufferLength, MbRegister.MB_DATABUF_LEN);

            _api.MBWriteMemory(programCounterSetting, MbRegister.MB_APP_START);
            _api.MBWriteMemory(stackPointerSetting, MbRegister.MB_SP_SETTING);
            _api.MBWriteMemory(timeout, MbRegister.MB_APP_TIMEOUT);
            _api.MBWriteMemory(areaStartAddress, MbRegister.MB_PARAM_A);
            _api.MBWriteMemory(areaLength, MbRegister.MB_DATA_LENGTH);

            // Write 66 == 0x42 to command register for flash write DMA
            _api.MBWriteMemory(MbCommands.WRITE_FLASH_DMA, MbRegister.MB_COMMAND_WORD);
            MbGetControlWord();
        }

        /// <summary>
        /// Only the area address and length are passed, then VERIFY_FLASH_DMA; like
        /// StartWriteFlashDma, this returns nothing and throws if the command word does not clear.
        /// </summary>
        public void StartVerifyFlashDma(uint areaStartAddress, uint areaLength)
        {
            _api.MBWriteMemory(areaStartAddress, MbRegister.MB_PARAM_A);
            _api.MBWriteMemory(areaLength, MbRegister.MB_DATA_LENGTH);

            // Write 68 == 0x44 to command register for verify flash DMA
            _api.MBWriteMemory(MbCommands.VERIFY_FLASH_DMA, MbRegister.MB_COMMAND_WORD);
            MbGetControlWord();
        }

        /// <summary>
        /// The command is written before the host starts its DMA transfer into data, and the status
        /// is polled only afterwards.
        /// </summary>
        public uint ReadFlashDma(uint areaStartAddress, uint areaLength,
                                        byte[] data)
        {
            if (areaLength > data.Length)
            {
                return (uint)MbStatusCodes.STATUS_BUFFER_SIZE_ERROR;
            }
            _api.MBWriteMemory(areaStartAddress, MbRegister.MB_PARAM_A);
            _api.MBWriteMemory(areaLength, MbRegister.MB_DATA_LENGTH);

            // Write 67 == 0x43 to command register for flash read DMA
            _api.MBWriteMemory(MbCommands.READ_FLASH_DMA, MbRegister.MB_COMMAND_WORD);

            // Start DMA transfer.
            _api.StartReadDmaTransfer(data, (int)areaLength);

            // The 10000 ms window (10001 reads, no logging) starts after StartReadDmaTransfer
            // returns.
            return MbGetStatusWord(TIMEOUT_DMA_OPERATION);
        }

        /// <summary>
        /// Only the length is passed, then DUMMY_DMA_OP; it returns or throws depending on whether
        /// the command word clears.
        /// </summary>
        public void StartDummyDmaOperation(uint areaLength)
        {

            _api.MBWriteMemory(areaLength, MbRegister.MB_DATA_LENGTH);

            // Write 221 == 0xDD to command register for a dummy DMA operation
            _api.MBWriteMemory(MbCommands.DUMMY_DMA_OP, MbRegister.MB_COMMAND_WORD);
            MbGetControlWord();
        }

        /// <summary>
        /// The timeout goes to PARAM_A, and the host polls for timeout / 10 ms with logging. 5000
        /// gives 500 ms (501 reads), while anything below 10 gives a single read, since, unlike
        /// ExecuteFlashDriver, there is no 100 ms floor.
        /// </summary>
        public uint WaitForDebugMode(uint timeout)
        {
            _api.MBWriteMemory(timeout, MbRegister.MB_PARAM_A);
            // Write 74 == 0x4A to command register to wait for debug mode
            _api.MBWriteMemory(MbCommands.WAIT4DM, MbRegister.MB_COMMAND_WORD);
            return MbGetStatusWord(timeout / 10, logOn: true);
        }

        #endregion
    }
}
