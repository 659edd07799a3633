/*
 * Option enums whose Description attributes give display text; the feature choice maps
 * Disable/Enable to 0/1, and the verify choice maps CRC32/Standard to 0/1.
 */
using System.ComponentModel;

namespace AlgoNxpPpc
{
    public enum PpcAlgoFeatureSelection
    {
        [Description("Disable")]
        Disable = 0,

        [Description("Enable")]
        Enable = 1
    }

    public enum PpcAlgoVerifyMethod
    {
        [Description("CRC32")]
        Crc32 = 0,
        [Description("Standard")]
        Standard = 1
    }
}
