// Stand-in for the programmer host's library AlgoBase: the MicroBlaze helper's byte code
// interface, its API response and the loader of its byte code.
using AlgoPhy;

namespace AlgoBase
{
    public interface IMicroBlaze
    {
        byte[] GetByteCode();
    }

    public class MbApiResponse
    {
        public bool Fail { get; set; }

        public uint ResponseValue { get; set; }

        public string ResponseString { get; set; }
    }

    public static class MicroBlazeHandler
    {
        /// <summary>
        /// Holds the helper in reset, writes the byte code into its memory from address 0 and
        /// releases the reset, so the helper starts the new code.
        /// </summary>
        public static void LoadByteCode(IMicroBlaze microBlaze, IAlgoFpgaApi api)
        {
            byte[] byteCode = microBlaze.GetByteCode();
            api.MBControl(MBControlE.MB_ASSERT_RESET, true);
            api.MBWriteMemory(byteCode, 0, (uint)byteCode.Length);
            api.MBControl(MBControlE.MB_ASSERT_RESET, false);
        }
    }
}
