/*
 * Dense matrix stored row-major, with element [i, j] at data[i * cols + j]. The constructor copies
 * the given array, so later changes to the caller's array do not affect the matrix.
 */
namespace GarreVik
{
    /// <summary>
    /// 矩阵（行优先存储）
    /// </summary>
    class matrix
    {
        private int rows;
        private int cols;
        private double[] data;

        /// <summary>
        /// 由行数、列数和行优先数据创建矩阵
        /// </summary>
        public matrix(int rows, int cols, double[] data)
        {
            this.rows = rows;
            this.cols = cols;
            this.data = (double[])data.Clone();
        }

        /// <summary>
        /// 取[i, j]元素
        /// </summary>
        public double GetElement(int i, int j)
        {
            // For example, in a 3×4 matrix, element [1, 2] is data[1 * 4 + 2] = data[6].
            return data[i * cols + j];
        }

        /// <summary>
        /// 设[i, j]元素
        /// </summary>
        public void SetElement(int i, int j, double value)
        {
            data[i * cols + j] = value;
        }

        /// <summary>
        /// 矩阵乘法
        /// </summary>
        public static matrix operator *(matrix a, matrix b)
        {
            // The product has a.rows × b.cols entries, which start at zero so the k loop can
            // accumulate into them. For a 2×3 times 3×1 product, c holds 2 values, each the sum of
            // three products a[i, k] · b[k, 0].
            double[] c = new double[a.rows * b.cols];
            for (int i = 0; i < a.rows; i++)
            {
                for (int j = 0; j < b.cols; j++)
                {
                    for (int k = 0; k < a.cols; k++)
                    {
                        c[i * b.cols + j] += a.data[i * a.cols + k] * b.data[k * b.cols + j];
                    }
                }
            }
            return new matrix(a.rows, b.cols, c);
        }
    }
}
