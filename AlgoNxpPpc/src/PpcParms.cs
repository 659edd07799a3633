/*
 * Holds the per-device settings that the PPC algorithm steps share: the AlgoJtagDesignPpcOnce
 * access object, job selectors, RAM and flash-driver placement, register lists, SSD configurations
 * and erase and program timeouts. The constructor sets every member to zero, false or null, except
 * VerifyMethod, which starts as Crc32. Callers must assign the references a step uses before it
 * runs, because the erase step dereferences Midr1, AlgoJtagDesignPpcOnce and SsdConfigurations
 * without null checks.
 */
using System;
using AlgoJtagDesignNxpPpcOnce;

namespace AlgoNxpPpc
{
        
    [Serializable]
    public class PpcParms
    {
        public AlgoJtagDesignNxpPpcOnce.AlgoJtagDesignPpcOnce AlgoJtagDesignPpcOnce;
        public int DutId { get; set; }
        public int JobProcess { get; set; }
        /// <summary>
        /// The SPC58 erase step selects its work with this value: 1 erases, 2 blank-checks, 3
        /// erases then blank-checks, and 4 blank-checks and erases only when a region is not blank.
        /// Any other value, including the default 0, does nothing after the SSCM reads.
        /// </summary>
        public int JobBceProcess {get; set;}
        public bool IsDebug { get; set; }
        public float VddCoreVoltage { get; set; }
        public PpcAlgoVerifyMethod VerifyMethod { get; set; }
        public JtagHelper JtagHelper { get; set; }
        public uint BamOffset { get; set; }
        public uint RamStartAddress { get; set; }
        public uint RamSizeForFlashDriver {get; set;}
        public FlashDriver FlashDriver { get; set; }
        public Mmu[] MemoryRegionsForMmu { get; set; }
        public SsdConfig[] SsdConfigurations { get; set; }
        public uint UidAddress { get; set; }
        
        public Register[] RegisterSettings {get; set;}
        public Register[] RegisterCheckings {get; set;}
        /// <summary>
        /// The erase step compares the upper 16 bits of this value with the SPC582B part number to
        /// choose its path.
        /// </summary>
        public Register Midr1 { get; set; }
        public Register Midr2 { get; set; }
        public Register Mcre { get; set; }
        public OnceHelper OnceHelper { get; set; }
        /// <summary>
        /// The erase step passes this value unchanged to every EraseAllSectors call.
        /// </summary>
        public uint EraseTimeout { get; set; }
        public uint ProgramTimeout { get; set; }
        public AlgoPpc AlgoRef { get; set; }
        
        public PpcParms()
        {
            AlgoRef = null;
            AlgoJtagDesignPpcOnce = null;
            DutId = 0;
            JobProcess = 0;
            JobBceProcess = 0;
            IsDebug = false;
            VddCoreVoltage = 0;
            VerifyMethod = PpcAlgoVerifyMethod.Crc32;
            JtagHelper = null;
            BamOffset = 0;
            RamStartAddress = 0;
            RamSizeForFlashDriver = 0;
            FlashDriver = null;
            MemoryRegionsForMmu = null;
            SsdConfigurations = null;
            Midr1 = null;
            Midr2 = null;
            Mcre = null;
            OnceHelper = null;

            UidAddress = 0;
            RegisterSettings = null;
            RegisterCheckings = null;
            EraseTimeout = 0;
            ProgramTimeout = 0;
        }
    }
}
