/*
 * Holds one frame's 15 unsigned 16-bit values as separate fields and exposes them through an
 * integer indexer, so callers can read or write them by position in a loop.
 */
namespace PeakRecord
{
    // 一帧的 15 条状态值。
    public struct AfflictionFrame
    {
        /// <summary>
        /// Must equal the number of S fields; the indexer maps positions 0 to 14 onto S0 to S14.
        /// </summary>
        public const int Count = 15;
        public ushort S0, S1, S2, S3, S4, S5, S6, S7, S8, S9, S10, S11, S12, S13, S14;

        /// <summary>
        /// Because this is a struct, a write through the indexer changes only the variable it is
        /// made on, so a frame copied out of an array or list must be stored back.
        /// </summary>
        public ushort this[int index]
        {
            get
            {
                switch (index)
                {
                    case 0: return S0;
                    case 1: return S1;
                    case 2: return S2;
                    case 3: return S3;
                    case 4: return S4;
                    case 5: return S5;
                    case 6: return S6;
                    case 7: return S7;
                    case 8: return S8;
                    case 9: return S9;
                    case 10: return S10;
                    case 11: return S11;
                    case 12: return S12;
                    case 13: return S13;
                    case 14: return S14;
                    // An out-of-range read yields 0 instead of throwing, so it looks the same as a
                    // stored zero.
                    default: return 0;
                }
            }
            // Writes with an index outside 0 to 14 match no case and are silently dropped.
            set
            {
                switch (index)
                {
                    case 0: S0 = value; break;
                    case 1: S1 = value; break;
                    case 2: S2 = value; break;
                    case 3: S3 = value; break;
                    case 4: S4 = value; break;
                    case 5: S5 = value; break;
                    case 6: S6 = value; break;
                    case 7: S7 = value; break;
                    case 8: S8 = value; break;
                    case 9: S9 = value; break;
                    case 10: S10 = value; break;
                    case 11: S11 = value; break;
                    case 12: S12 = value; break;
                    case 13: S13 = value; break;
                    case 14: S14 = value; break;
                }
            }
        }
    }
}
