/*
 * Width codes 0 to 3 for int and long values, plus the signed and unsigned bounds of the 6-, 10-,
 * 14-, 26- and 38-bit widths.
 */
using System.Runtime.CompilerServices;

namespace VALSANO.Reactor
{
    internal class BitStreamConstants
    {
        public const byte INT32 = 0x00;
        public const byte INT16 = 0x01;
        public const byte INT10 = 0x02;
        public const byte INT6 = 0x03;

        /// <summary>
        /// The same code values name different widths here than in the int set, so a code is read
        /// against the set it belongs to.
        /// </summary>
        public const byte LONG64 = 0x00;
        public const byte LONG38 = 0x01;
        public const byte LONG26 = 0x02;
        public const byte LONG14 = 0x03;

        /// <summary>
        /// Each signed range runs from -2^(n-1) to 2^(n-1)-1 and each unsigned maximum is 2^n-1;
        /// for 6 bits that is -32 to 31, and 63.
        /// </summary>
        public const int INT6_MIN = -32;
        public const int INT6_MAX = 31;
        public const int UINT6_MAX = 63;

        public const int INT10_MIN = -512;
        public const int INT10_MAX = 511;
        public const int UINT10_MAX = 1023;

        public const int INT14_MIN = -8192;
        public const int INT14_MAX = 8191;
        public const int UINT14_MAX = 16383;

        public const int INT26_MIN = -33554432;
        public const int INT26_MAX = 33554431;
        public const int UINT26_MAX = 67108863;

        public const long INT38_MIN = -137438953472;
        public const long INT38_MAX = 137438953471;
        public const long UINT38_MAX = 274877906943;
    }
}
