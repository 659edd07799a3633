/*
 * Holds plain parameter types for the PPC algorithm. OnceHelper carries an SCR control value and
 * instruction opcodes, JtagHelper carries TCK, IR and delay settings, and Register holds an
 * address, value and mask. Mmu holds four Mas words, SsdConfig holds flash base addresses and a
 * page size, and FlashDriver holds a driver image with its load, stack and buffer addresses. Each
 * type only stores its constructor arguments. Register.Value and the public fields of Mmu,
 * SsdConfig and FlashDriver can still be changed afterwards.
 */
using AlgoBase;

namespace AlgoNxpPpc
{

    /// <summary>
    /// All values are get-only and set once in the constructor.
    /// </summary>
    public class OnceHelper
    {
        /// <summary>
        /// CPU SCR Control register has separate register fields for IABR, DABR, DAC1  
        /// and DAC2 resource actions when field is set to 01b, enabling Freeze Interrupt
        /// </summary>
        public uint CpuScrCtlValue { get; }
        
        public uint OpCodeForOri { get; }
        public uint OpCodeForLhzu { get; }
        public uint OpCodeForLwzu { get; }
        public uint OpCodeForSthu { get; }
        public uint OpCodeForStwu { get; }
        public uint OpCodeForStmw { get; }

        public OnceHelper(uint cpuScrCtlValue, uint opCodeForOri, uint opCodeForLhzu, uint opCodeForLwzu, uint opCodeForSthu, uint opCodeForStwu, uint opCodeForStmw)
        {
            CpuScrCtlValue = cpuScrCtlValue;
            OpCodeForOri = opCodeForOri;
            OpCodeForLhzu = opCodeForLhzu;
            OpCodeForLwzu = opCodeForLwzu;
            OpCodeForSthu = opCodeForSthu;
            OpCodeForStwu = opCodeForStwu;
            OpCodeForStmw = opCodeForStmw;
        }
    }

    public class JtagHelper
    {
        public uint TckFrequency { get; }     // in Hz
        public uint IrLength { get; }         // in bits
        public uint TapAccessOpCode { get; }  // in bits
        public uint InitDelay { get; }        // in us

        public JtagHelper(uint tckFrequency, uint irLength, uint tapAccessOpCode, uint initDelay)
        {
            TckFrequency = tckFrequency;
            IrLength = irLength;
            TapAccessOpCode = tapAccessOpCode;
            InitDelay = initDelay;
        }
    }

    public class Register
    {
        public uint Address { get; }
        
        /// <summary>
        /// Variable for current MMU register value
        /// </summary>
        public uint Value { get; set; }
        
        /// <summary>
        /// Mask is only stored; nothing in this class applies it to Value.
        /// </summary>
        public uint Mask { get; }
        
        public Register(uint address, uint value, uint mask)
        {
            Address = address;
            Value = value;
            Mask = mask;
        }
    }

    // Describes the MMU entry such that core can configure MMU accordingly
    public class Mmu
    {
        /// <summary>
        /// These are public mutable fields, assigned in constructor order Mas0 to Mas3.
        /// </summary>
        public uint Mas0;
        public uint Mas1;
        public uint Mas2;
        public uint Mas3;

        public Mmu(uint mas0, uint mas1, uint mas2, uint mas3)
        {
            Mas0 = mas0;
            Mas1 = mas1;
            Mas2 = mas2;
            Mas3 = mas3;
        }
    }

    /// <summary>
    /// The fields are public and writable, so any holder of the same instance sees changes.
    /// AlgoPpcWriteUtest passes the one instance it received to every WriteFlash call.
    /// </summary>
    public class SsdConfig
    {
        public uint FlashRegisterBase;
        public uint MainArrayBase;
        public uint ConfigArrayBase;
        public uint PageSize;

        public SsdConfig(uint flashRegisterBase, uint mainArrayBase, uint configArrayBase, uint pageSize)
        {
            FlashRegisterBase = flashRegisterBase;
            MainArrayBase = mainArrayBase;
            ConfigArrayBase = configArrayBase;
            PageSize = pageSize;
        }
    }

    public class FlashDriver
    {
        public byte[] App;
        public uint DestinationAddress;
        public uint StartAddress;
        public uint StackPointerAddress;
        public uint DataBufferAddress;
        public uint DataBufferLength;
        public uint InputParamStartAddress;

        /// <summary>
        /// App keeps the caller's array reference rather than a copy, so later changes to that
        /// array show through App.
        /// </summary>
        public FlashDriver(byte[] app, uint destinationAddress, uint startAddress, uint stackPointerAddress, uint dataBufferAddress, uint dataBufferLength, uint inputParamStartAddress)
        {
            App = app;
            DestinationAddress = destinationAddress;
            StartAddress = startAddress;
            StackPointerAddress = stackPointerAddress;
            DataBufferAddress = dataBufferAddress;
            DataBufferLength = dataBufferLength;
            InputParamStartAddress = inputParamStartAddress;
        }
    }
}
