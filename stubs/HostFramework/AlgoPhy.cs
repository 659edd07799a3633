// Stand-in for the programmer host's library AlgoPhy: the FPGA site's API. The real site
// is hardware; stubs/Device implements this interface for the project's own code.
namespace AlgoPhy
{
    public enum MBControlE
    {
        MB_ASSERT_RESET
    }

    public interface IAlgoFpgaApi
    {
        uint MBReadMemory(uint address);

        void MBWriteMemory(uint value, uint address);

        void MBWriteMemory(byte[] data, uint address, uint length);

        void StartReadDmaTransfer(byte[] data, int length);

        void SetPin(string pin, bool level);

        void MBControl(MBControlE control, bool on);

        void VccPowerUp(float voltage);

        void VccPowerDown();

        void VioPowerUp(float voltage);

        void VioPowerDown();
    }
}
