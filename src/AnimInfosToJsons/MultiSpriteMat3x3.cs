/*
 * Defines a 3x3 float matrix value type with an identity constant, index access and
 * multiplication. The indexer maps indices 0 to 8 onto the nine fields, and Multiply reads and
 * writes entries only through it. Multiply treats the values as column-major, so the entry at row
 * r, column c sits at index c*3+r.
 */
namespace BelmeZa
{
    internal struct MultiSpriteMat3x3
    {
        /// <summary>
        /// Under Multiply's layout, m0 to m2 form the first column, m3 to m5 the second, and m6 to
        /// m8 the third.
        /// </summary>
        public float m0, m1, m2,
                     m3, m4, m5,
                     m6, m7, m8;

        /// <summary>
        /// Arguments fill m0 to m8 in order, so the first three arguments become the first column.
        /// </summary>
        public MultiSpriteMat3x3 (
            float a0, float a1, float a2,
            float a3, float a4, float a5,
            float a6, float a7, float a8
            )
        {
            this.m0 = a0;
            this.m1 = a1;
            this.m2 = a2;

            this.m3 = a3;
            this.m4 = a4;
            this.m5 = a5;

            this.m6 = a6;
            this.m7 = a7;
            this.m8 = a8;
        }

        /// <summary>
        /// This matrix is symmetric, so it reads the same in row or column order, and multiplying
        /// by it on either side returns the other operand.
        /// </summary>
        public static readonly MultiSpriteMat3x3 Identity = new MultiSpriteMat3x3(
            1.0f, 0.0f, 0.0f,
            0.0f, 1.0f, 0.0f,
            0.0f, 0.0f, 1.0f
            );

        /// <summary>
        /// Any index outside 0 to 8, negatives included, throws IndexOutOfRangeException on both
        /// get and set.
        /// </summary>
        public float this[int index]
        {
            get
            {
                switch (index)
                {
                    case 0: return m0;
                    case 1: return m1;
                    case 2: return m2;
                    case 3: return m3;
                    case 4: return m4;
                    case 5: return m5;
                    case 6: return m6;
                    case 7: return m7;
                    case 8: return m8; 
                    default: throw new System.IndexOutOfRangeException("Invalid Index.");
                }
            }
            set
            {
                switch (index)
                {
                    case 0: m0 = value; break;
                    case 1: m1 = value; break;
                    case 2: m2 = value; break;
                    case 3: m3 = value; break;
                    case 4: m4 = value; break;
                    case 5: m5 = value; break;
                    case 6: m6 = value; break;
                    case 7: m7 = value; break;
                    case 8: m8 = value; break;
                    default: throw new System.IndexOutOfRangeException("Invalid Index.");
                }
            }
        }

        /// <summary>
        /// Returns aFirst times aSecond: result[r+3c] sums aFirst[r+3k]*aSecond[k+3c] over k. For
        /// example, index 3 (row 0, column 1) is aFirst[0]*aSecond[3] + aFirst[3]*aSecond[4] +
        /// aFirst[6]*aSecond[5]. Swapping the operands generally gives a different matrix.
        /// </summary>
        public static MultiSpriteMat3x3 Multiply(MultiSpriteMat3x3 aFirst, MultiSpriteMat3x3 aSecond)
        {
            return new MultiSpriteMat3x3()
            {
                [0] = (aFirst[0] * aSecond[0]) + (aFirst[3] * aSecond[1]) + (aFirst[6] * aSecond[2]),
                [1] = (aFirst[1] * aSecond[0]) + (aFirst[4] * aSecond[1]) + (aFirst[7] * aSecond[2]),
                [2] = (aFirst[2] * aSecond[0]) + (aFirst[5] * aSecond[1]) + (aFirst[8] * aSecond[2]),
                [3] = (aFirst[0] * aSecond[3]) + (aFirst[3] * aSecond[4]) + (aFirst[6] * aSecond[5]),
                [4] = (aFirst[1] * aSecond[3]) + (aFirst[4] * aSecond[4]) + (aFirst[7] * aSecond[5]),
                [5] = (aFirst[2] * aSecond[3]) + (aFirst[5] * aSecond[4]) + (aFirst[8] * aSecond[5]),
                [6] = (aFirst[0] * aSecond[6]) + (aFirst[3] * aSecond[7]) + (aFirst[6] * aSecond[8]),
                [7] = (aFirst[1] * aSecond[6]) + (aFirst[4] * aSecond[7]) + (aFirst[7] * aSecond[8]),
                [8] = (aFirst[2] * aSecond[6]) + (aFirst[5] * aSecond[7]) + (aFirst[8] * aSecond[8])
            };
        }
    }
}
