/*
 * Static helpers for converting bytes to and from hex or encoded text, parsing
 * whitespace-separated numbers, and pulling out a substring between two markers. Others copy flat
 * and jagged arrays element by element, average arrays and lists, zero a byte array, and sort
 * integer or double lists. No state is shared; each method works only on its arguments. Copy
 * methods allocate fresh arrays and rows, except where a null or too-short input makes them return
 * one of the input arrays itself. The sort methods and setZero change the caller's collection
 * instead of returning a new one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace GarreVik
{
    internal class myFunc
    {
        /// <summary>
        /// 把byte转成16进制字符串
        /// </summary>
        /// <param name="bytes"></param>
        /// <returns></returns>
        public static String ToHexString(Byte[] bytes)
        {
            // Each byte becomes two uppercase hex digits followed by a space, so the result keeps
            // a trailing space: {0x0A, 0xFF} gives "0A FF ". An empty array adds no digits.
            String ret = "";
            int length = bytes.Length;
            for (int i = 0; i < length; i++)
            {
                ret += bytes[i].ToString("X2") + " ";
            }
            return ret;
        }

        /// <summary>
        /// 把2维浮点数组转为字符串
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public static String ToString(double[][] data)
        {
            // str starts as null and += treats null as empty, so a jagged array with no rows
            // returns null, while a row with no elements still adds a line break.
            string str = null;
            int rows = data.Length;
            int cols = 0;
            for (int i = 0; i < rows; i++)
            {
                cols = data[i].Length;
                for (int j = 0; j < cols; j++)
                {
                    // Each value gets four decimals and a trailing space, and each row ends with
                    // CR LF, so {{1, 2.5}} gives "1.0000 2.5000 " plus the line break. The "f4"
                    // format uses the current culture's decimal separator.
                    str += data[i][j].ToString("f4") + " ";
                }
                str += "\r\n";
            }
            return str;
        }

        /// <summary>
        /// 把以空白分隔的字符串转为浮点数组
        /// </summary>
        /// <param name="strLine"></param>
        /// <returns></returns>
        public static double[] StringToDec(string strLine)
        {
            // values is sized to the string length because a string of n characters cannot hold
            // more than n tokens; only the filled prefix is copied out at the end.
            string text = "";
            int length = strLine.Length;
            double[] values = new double[length];
            int index = 0;
            for (int i = 0; i < length; i++)
            {
                // A character counts as a separator when trimming it leaves nothing, so spaces,
                // tabs and line breaks all split tokens, and runs of them collapse into one split.
                if ((strLine[i]).ToString().Trim().Equals(string.Empty))
                {
                    if (text != "")
                    {
                        values[index] = Convert.ToDouble((text).ToString());
                        text = "";
                        index++;
                    }
                }
                else
                {
                    text += (strLine[i]).ToString();
                }
            }
            // The last token has no separator after it, so it is flushed here. Example: "1.5
            // -2\t3" yields [1.5, -2, 3].
            if (text != "")
            {
                values[index] = Convert.ToDouble((text).ToString());
                index++;
            }
            double[] result = new double[index];
            for (int i = 0; i < index; i++)
            {
                result[i] = values[i];
            }
            return result;
        }

        /// <summary>
        /// 把一个字符串转换成byte[]
        /// </summary>
        /// <param name="StrData"></param>
        /// <returns></returns>
        public static byte[] StrToHexByte(string StrData)
        {
            // Spaces are removed first, so "0A FF" and "0AFF" parse the same.
            StrData = StrData.Replace(" ", "");
            // With an odd count, a 0 is inserted before the last character so that character
            // becomes a byte of its own: "ABC" becomes "AB0C" and yields {0xAB, 0x0C}.
            if ((StrData.Length % 2) != 0)
                StrData = StrData.Insert(StrData.Length - 1, "0");

            byte[] TempByte = new byte[StrData.Length / 2];
            for (int i = 0; i < StrData.Length / 2; i++)
            {
                try
                {
                    // Each pair is read as base-16. At the first pair that is not valid hex the
                    // loop stops, and that byte and all later ones stay 0, so "0AZZ11" gives
                    // {0x0A, 0x00, 0x00}.
                    TempByte[i] = Convert.ToByte(StrData.Substring(2 * i, 2), 16);
                }
                catch
                {
                    break;
                }
            }

            return TempByte;
        }

        /// <summary>
        /// 取出字符串s中字符s1和字符串s2之间的字符串（继续用最笨的方法）
        /// </summary>
        /// <param name="s"></param>
        /// <param name="s1"></param>
        /// <param name="s2"></param>
        /// <returns></returns>
        public static String SearchString(String s, String s1, String s2)
        {
            // Finds the first s1, then the first s2 after its end. Example: s = "a[xy]b", s1 =
            // "[", s2 = "]" gives begin = 1 + 1 = 2 and end = 4, so the result is "xy".
            int begin = s.IndexOf(s1, 0);  //s1开始的字符位置
            if (begin < 0)
                return "";
            begin += s1.Length;
            int end = s.IndexOf(s2, begin);           //s2开始的字符位置
            // end is −1 when s2 does not follow, and equals begin when nothing lies between the
            // markers; this test catches both cases.
            if (begin >= end)
                return "";
            else
                return s.Substring(begin, end - begin);
        }

        /// <summary>
        /// 判断字符串s中是否包含字符串s1
        /// </summary>
        /// <param name="s"></param>
        /// <param name="s1"></param>
        /// <returns></returns>
        public static Boolean IsContains(String s, String s1)
        {
            // String.Contains compares ordinally, so case and culture are not taken into account.
            return s.Contains(s1);
        }

        /// <summary>
        /// 把字符串变为ASCII码对应的byte[]
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static byte[] ascii2byte(string str)
        {
            try
            {
                // Encoding.Default depends on the runtime and system settings, so the bytes for
                // characters outside ASCII can differ between machines.
                return System.Text.Encoding.Default.GetBytes(str);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// 把byte数组转为ASCII码对应的字符串
        /// </summary>
        /// <param name="byteArray"></param>
        /// <param name="length"></param>
        /// <param name="startPoint"></param>
        /// <returns></returns>
        public static string byte2ascii(byte[] byteArray, int length, int startPoint = 0)
        {
            try
            {
                // Copies length bytes starting at startPoint into a new buffer before decoding; a
                // range past the end of byteArray throws IndexOutOfRangeException, which the catch
                // rethrows.
                byte[] newByteArray = new byte[length];
                for (int i = 0; i < length; i++)
                {
                    newByteArray[i] = byteArray[startPoint + i];
                }
                return System.Text.Encoding.Default.GetString(newByteArray);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// 数组的深拷贝
        /// </summary>
        /// <param name="data_in"></param>
        /// <returns></returns>
        public static byte[] Clone(byte[] data_in)
        {
            // Null yields null rather than an empty array; otherwise every element goes into a new
            // array, so later writes to either array do not affect the other.
            if (data_in == null)
            {
                return null;
            }
            int num = data_in.Length;
            byte[] data_out = new byte[num];
            for (int i = 0; i < num; i++)
            {
                data_out[i] = data_in[i];
            }
            return data_out;
        }
        /// <summary>
        /// offset + length must not exceed the input length, or the loop throws
        /// IndexOutOfRangeException; a null input returns null regardless of length.
        /// </summary>
        public static byte[] Clone(byte[] data_in, int length, int offset = 0)
        {
            if (data_in == null)
            {
                return null;
            }
            byte[] data_out = new byte[length];
            for (int i = 0; i < length; i++)
            {
                data_out[i] = data_in[i + offset];
            }
            return data_out;
        }
        public static float[] Clone(float[] data_in)
        {
            if (data_in == null)
            {
                return null;
            }
            int num = data_in.Length;
            float[] data_out = new float[num];
            for (int i = 0; i < num; i++)
            {
                data_out[i] = data_in[i];
            }
            return data_out;
        }
        public static double[] Clone(double[] data_in)
        {
            if (data_in == null)
            {
                return null;
            }
            int num = data_in.Length;
            double[] data_out = new double[num];
            for (int i = 0; i < num; i++)
            {
                data_out[i] = data_in[i];
            }
            return data_out;
        }
        /// <summary>
        /// Each row is allocated to its own length, so ragged rows keep their shapes; a null row
        /// throws NullReferenceException when its Length is read.
        /// </summary>
        public static float[][] Clone(float[][] data_in)
        {
            if (data_in == null)
            {
                return null;
            }
            int rows = data_in.Length;
            int cols = 1;
            float[][] data_out = new float[rows][];
            for (int i = 0; i < rows; i++)
            {
                cols = data_in[i].Length;
                data_out[i] = new float[cols];
                for (int j = 0; j < cols; j++)
                {
                    data_out[i][j] = data_in[i][j];
                }
            }
            return data_out;
        }
        /// <summary>
        /// Same row-by-row deep copy for double rows: no row array is shared between input and
        /// output.
        /// </summary>
        public static double[][] Clone(double[][] data_in)
        {
            if (data_in == null)
            {
                return null;
            }
            int rows = data_in.Length;
            int cols = 1;
            double[][] data_out = new double[rows][];
            for (int i = 0; i < rows; i++)
            {
                cols = data_in[i].Length;
                data_out[i] = new double[cols];
                for (int j = 0; j < cols; j++)
                {
                    data_out[i][j] = data_in[i][j];
                }
            }
            return data_out;
        }
        public static double[][] Clone(double[][] data_in, int length, int offset = 0)
        {
            if (data_in == null)
            {
                return null;
            }
            // With fewer than offset + length rows, the input array itself is returned, neither
            // copied nor sliced, so the caller then shares rows with the source. Example: 5 rows
            // with length 3 and offset 1 copies rows 1 to 3.
            if (data_in.Length < length + offset)
            {
                return data_in;
            }
            int cols = 1;
            double[][] data_out = new double[length][];
            for (int i = 0; i < length; i++)
            {
                cols = data_in[i + offset].Length;
                data_out[i] = new double[cols];
                for (int j = 0; j < cols; j++)
                {
                    data_out[i][j] = data_in[i + offset][j];
                }
            }
            return data_out;
        }

        /// <summary>
        /// Concatenates deep copies of the rows of a followed by those of b; if exactly one
        /// argument is null, the other is returned as is, without copying.
        /// </summary>
        public static double[][] Clone(double[][] data_in_a, double[][] data_in_b)
        {
            if (data_in_a == null && data_in_b == null)
            {
                return null;
            }
            else if (data_in_a == null)
            {
                return data_in_b;
            }
            else if (data_in_b == null)
            {
                return data_in_a;
            }
            int count_a = data_in_a.Length;
            int count_b = data_in_b.Length;
            int cols = 1;
            double[][] data_out = new double[count_a + count_b][];
            // Indices below count_a come from a, and the rest map to b at i − count_a; with 2 rows
            // in a, output row 3 is b[1].
            for (int i = 0; i < count_a + count_b; i++)
            {
                if (i < count_a)
                {
                    cols = data_in_a[i].Length;
                    data_out[i] = new double[cols];
                    for (int j = 0; j < cols; j++)
                    {
                        data_out[i][j] = data_in_a[i][j];
                    }
                }
                else
                {
                    cols = data_in_b[i - count_a].Length;
                    data_out[i] = new double[cols];
                    for (int j = 0; j < cols; j++)
                    {
                        data_out[i][j] = data_in_b[i - count_a][j];
                    }
                }
            }
            return data_out;
        }

        /// <summary>
        /// 取数组均值
        /// </summary>
        /// <param name="data_in"></param>
        /// <returns></returns>
        public static int Mean(int[] data_in)
        {
            // Integer sum then integer division, so the mean truncates toward zero: {1, 2} gives
            // 1, {−1, −2} gives −1, and an empty array gives 0. A sum past int.MaxValue wraps
            // unless overflow checking is enabled.
            int mean_value = 0;
            int count = data_in.Length;
            if (count > 0)
            {
                for (int i = 0; i < count; i++)
                {
                    mean_value += data_in[i];
                }
                mean_value /= count;
            }
            return mean_value;
        }
        public static double Mean(double[] data_in)
        {
            // An empty array returns 0 rather than NaN.
            double mean_value = 0;
            int count = data_in.Length;
            if (count > 0)
            {
                for (int i = 0; i < count; i++)
                {
                    mean_value += data_in[i];
                }
                mean_value /= count;
            }
            return mean_value;
        }
        public static double Mean(double[] data_in, int length, int offset = 0)
        {
            // Averages the window from offset to offset + length − 1; a length of zero or less
            // returns 0, and a window past the end throws IndexOutOfRangeException. Example: {1,
            // 2, 3, 4} with length 2 and offset 1 gives 2.5.
            double mean_value = 0;
            if (length > 0)
            {
                for (int i = 0; i < length; i++)
                {
                    mean_value += data_in[offset + i];
                }
                mean_value /= length;
            }
            return mean_value;
        }
        public static double Mean(List<double> data_in)
        {
            double mean_value = 0;
            int count = data_in.Count;
            if (count > 0)
            {
                for (int i = 0; i < count; i++)
                {
                    mean_value += data_in[i];
                }
                mean_value /= count;
            }
            return mean_value;
        }
        public static double Mean(List<double> data_in, int length, int offset = 0)
        {
            // The list indexer throws ArgumentOutOfRangeException if the window runs past Count.
            double mean_value = 0;
            if (length > 0)
            {
                for (int i = 0; i < length; i++)
                {
                    mean_value += data_in[offset + i];
                }
                mean_value /= length;
            }
            return mean_value;
        }

        /// <summary>
        /// 把数组清零
        /// </summary>
        /// <param name="data_in"></param>
        public static void setZero(byte[] data_in)
        {
            // Writes zero into every element of the caller's array in place.
            int count = data_in.Length;
            for (int i = 0; i < count; i++)
            {
                data_in[i] = 0;
            }
        }

        /// <summary>
        /// 为列表提供快速排序。
        /// </summary>
        /// <param name="list">
        /// <para>
        /// 指定0或更大索引的从零开始的集合。
        /// </para>
        /// </param>
        /// <param name="left" type="int">
        /// <para>
        /// 要排序的范围中左边元素的索引（零最左边）。（注意：left类型应该为int）
        /// </para>
        /// </param>
        /// <param name="right" type="int">
        /// <para>
        /// 要排序的范围中右边元素的索引（零最左边）。（注意：right类型应该为int）
        /// </para>
        /// </param>
        public static void QuickSort(List<double> list, int left, int right)
        {
            // A right of 0 is read as the last index, so QuickSort(list, 0, 0) sorts the whole
            // list. Every recursive call passes a right greater than zero, so this remapping
            // affects only the top-level call. An empty list throws ArgumentOutOfRangeException
            // when the pivot is read.
            right = (right == 0 ? list.Count - 1 : right);
            int l = left, r = right;
            // The pivot is the middle element by position, with (left + right) / 2 computed by
            // integer division before the conversion to double.
            double tmp, p = (left + right) / 2;
            double pivot = list[(int)p];
            // Hoare-style partition: l skips values below the pivot, r skips values above it, and
            // out-of-place pairs are swapped until the indices cross. Then [left, r] and [l,
            // right] are sorted recursively. Trace {3, 1, 2}: pivot 1 gives {1, 3, 2}; the right
            // part then has pivot 3 and gives {1, 2, 3}.
            while (l <= r)
            {
                while (list[l].CompareTo(pivot) < 0) ++l;
                while (pivot.CompareTo(list[r]) < 0) --r;
                if (l <= r)
                {
                    tmp = list[l];
                    list[l] = list[r];
                    list[r] = tmp;
                    ++l;
                    --r;
                }
            }
            if (left < r)
                QuickSort(list, left, r);
            if (l < right)
                QuickSort(list, l, right);
        }
        /// <summary>
        /// Same in-place algorithm and right-of-0 rule for lists of int.
        /// </summary>
        public static void QuickSort(List<int> list, int left, int right)
        {
            right = (right == 0 ? list.Count - 1 : right);
            int l = left, r = right;
            int tmp;
            double p = (left + right) / 2;
            int pivot = list[(int)p];
            while (l <= r)
            {
                while (list[l].CompareTo(pivot) < 0) ++l;
                while (pivot.CompareTo(list[r]) < 0) --r;
                if (l <= r)
                {
                    tmp = list[l];
                    list[l] = list[r];
                    list[r] = tmp;
                    ++l;
                    --r;
                }
            }
            if (left < r)
                QuickSort(list, left, r);
            if (l < right)
                QuickSort(list, l, right);
        }

        /// <summary>
        /// 引入最大值最小值查表法
        /// </summary>
        /// <param name="list"></param>
        public static void PigeonHoleSort(List<int> list)
        {
            // An empty list throws ArgumentOutOfRangeException here.
            int min = list[0];
            int max = list[0];
            // first go through the list finding smallest and largest values
            foreach (int i in list)
            {
                if (min.CompareTo(i) > 0) min = i;
                if (max.CompareTo(i) < 0) max = i;
            }

            // create an array of zeroed "buckets" that can hold values between max and min (inclusive)
            int numHoles = max - min + 1;
            // One counter per value from min to max, so memory grows with the value range rather
            // than the item count; {5, 1000005} allocates over a million counters.
            int[] holes = new int[numHoles];

            // go through the initial list again counting the number of each value
            foreach (int i in list)
            {
                // Subtracting min maps the smallest value to counter 0.
                holes[i - min]++;
            }

            // index walks the list from the front, and each value is written back as many times as
            // it was counted, leaving the list sorted ascending in place. Example: {3, 1, 3} gives
            // min 1, max 3 and counts [1, 0, 2], so the list becomes {1, 3, 3}.
            int index = 0;
            // go through the "buckets" of numbers and put them back in the list
            for (int i = 0; i < numHoles; i++) while (holes[i]-- > 0) { list[index] = i + min; index++; }
        }
    }
}
