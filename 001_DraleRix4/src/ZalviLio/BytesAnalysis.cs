/*
 * Decodes binary sensor frames into per-node quaternions, scaled raw readings, per-node bit flags
 * and a voltage, then permutes every per-node array into a second node order. ByteToDecQuaternion
 * and ByteToDecRaw read big-endian 16-bit signed words at fixed offsets, scale them with
 * conversion factors from par, and finish with the private ReOrder overloads. The public
 * ReOrderBack overloads apply the inverse permutation, mapping whole arrays or a single index back
 * to the frame's node order. Per-node arrays are sized by par.nodes_sensor, and the permutations
 * apply only when an array has exactly that length.
 */
using UnityEngine;
using GarreVik;

namespace ZalviLio
{
    class BytesAnalysis
    {
        public BytesAnalysis()
        {
        }
        //串口数据进行转换
        public bool ByteToDecQuaternion(byte[] bytes, ref double[][] quaternion, ref byte[] magic_quaternion, ref double[][] rawData, ref byte[] magic_raw, ref double voltage, ref byte[] AbnormalState)
        {
            int length = bytes.Length;
            if (length < 162)
            {
                return false;
            }
            quaternion = new double[par.nodes_sensor][];
            magic_quaternion = new byte[par.nodes_sensor];
            rawData = new double[par.nodes_sensor][];
            magic_raw = new byte[par.nodes_sensor];
            voltage = 0.0;
            AbnormalState = new byte[par.nodes_sensor];
            // Voltage is the unsigned big-endian word in the fourth- and third-last bytes; for
            // example 0x01, 0x2C gives 300 * par.voltageConvert.
            voltage = (ushort)((int)bytes[length - 4] << 8 | (int)bytes[length - 3]) * par.voltageConvert;
            int offset = 10;
            // Bytes 10-12 and 13-15 hold two 24-bit masks in which bit i flags node i, and only
            // the bits below par.nodes_sensor are read.
            uint quaternionMask = (uint)bytes[offset] << 16 | (uint)bytes[offset + 1] << 8 | (uint)bytes[offset + 2];
            uint rawMask = (uint)bytes[offset + 3] << 16 | (uint)bytes[offset + 4] << 8 | (uint)bytes[offset + 5];
            for (int i = 0; i < par.nodes_sensor; i++)
            {
                magic_quaternion[i] = (byte)(quaternionMask >> i & 1U);
                magic_raw[i] = (byte)(rawMask >> i & 1U);
            }
            offset = 16;
            // 72 words starting at byte 16 end at byte 159, giving four components for each of up
            // to 18 nodes, with node k at values[k*4] to values[k*4+3].
            int count = 72;
            double[] values = new double[count];
            int index = 0;
            for (int j = 0; j < count * 2 - 1; j += 2)
            {
                // The cast to short makes the word signed, so 0xFF, 0xFE becomes -2 before it is
                // converted to double.
                values[index] = (short)((int)bytes[offset + j] << 8 | (int)bytes[offset + 1 + j]) / 1.0;
                index++;
            }
            for (int k = 0; k < par.nodes_sensor; k++)
            {
                quaternion[k] = new double[4];
                // 255 marks a node whose first component needed no correction.
                AbnormalState[k] = byte.MaxValue;
                for (int l = 0; l < 4; l++)
                {
                    quaternion[k][l] = values[k * 4 + l] * par.qConvert;
                }
                // A first component beyond ±1.05 is shifted by 2.1 back toward the range, and the
                // state records the direction; for example 1.5 becomes -0.6 with state 1.
                if (quaternion[k][0] > 1.05)
                {
                    quaternion[k][0] -= 2.1;
                    AbnormalState[k] = 1;
                }
                else if (quaternion[k][0] < -1.05)
                {
                    quaternion[k][0] += 2.1;
                    AbnormalState[k] = 2;
                }

                // A cleared quaternion bit forces state 0 even when a correction was applied
                // above.
                if (magic_quaternion[k] == 0)
                {
                    AbnormalState[k] = 0;
                }
            }
            offset = 160;
            // Each raw block is 9 words or 18 bytes after a 164-byte header region; for example a
            // 200-byte frame gives (200-20-144)/18 = 2 blocks, read from byte 160 right after the
            // quaternion words.
            int rawSensorCount = (length - 20 - 144) / 18;
            if (rawSensorCount < 0)
            {
                rawSensorCount = 0;
            }
            count = rawSensorCount * 9;
            double[] rawValues = new double[count];
            index = 0;
            // With no blocks count is 0 and the loop does not run, leaving rawValues empty.
            for (int m = 0; m < count * 2 - 1; m += 2)
            {
                rawValues[index] = (short)((int)bytes[offset + m] << 8 | (int)bytes[offset + 1 + m]) / 1.0;
                index++;
            }
            index = 0;
            for (int n = 0; n < par.nodes_sensor; n++)
            {
                rawData[n] = new double[9];
                // Blocks are packed: only nodes whose raw bit is set take the next block, in
                // ascending node order, so with bits for nodes 2 and 5 block 0 goes to node 2 and
                // block 1 to node 5; all other nodes keep nine zeros.
                if (magic_raw[n] == 1 && index < rawSensorCount)
                {
                    for (int axis = 0; axis < 3; axis++)
                    {
                        // Within a block, words 0-2 are scaled by aConvert, 3-5 by wConvert and
                        // 6-8 by mConvert.
                        rawData[n][axis] = rawValues[index * 9 + axis] * par.aConvert;
                        rawData[n][axis + 3] = rawValues[index * 9 + axis + 3] * par.wConvert;
                        rawData[n][axis + 6] = rawValues[index * 9 + axis + 6] * par.mConvert;
                    }
                    index++;
                }
            }
            // Reordering happens after decoding so that flags, data and states stay aligned node
            // for node.
            quaternion = ReOrder(quaternion);
            magic_quaternion = ReOrder(magic_quaternion);
            rawData = ReOrder(rawData);
            magic_raw = ReOrder(magic_raw);
            AbnormalState = ReOrder(AbnormalState);
            return true;
        }
        /// <summary>
        /// Returns false for frames under 375 bytes; otherwise reads one mask at bytes 10-12 and
        /// 180 words from byte 13, ten words per node.
        /// </summary>
        public bool ByteToDecRaw(byte[] bytes, ref double[][] rawData, ref byte[] magic_raw)
        {
            if (bytes.Length < 375)
            {
                return false;
            }
            rawData = new double[par.nodes_sensor][];
            magic_raw = new byte[par.nodes_sensor];
            int offset = 10;
            uint rawMask = (uint)bytes[offset] << 16 | (uint)bytes[offset + 1] << 8 | (uint)bytes[offset + 2];
            for (int i = 0; i < par.nodes_sensor; i++)
            {
                magic_raw[i] = (byte)(rawMask >> i & 1U);
            }
            offset = 13;
            // 180 words cover bytes 13 to 372, so 18 nodes at ten words each.
            int count = 180;
            double[] values = new double[count];
            int index = 0;
            for (int j = 0; j < count * 2 - 1; j += 2)
            {
                values[index] = (short)((int)bytes[offset + j] << 8 | (int)bytes[offset + j + 1]) / 1.0;
                index++;
            }
            for (int k = 0; k < par.nodes_sensor; k++)
            {
                rawData[k] = new double[9];
                for (int l = 0; l < 3; l++)
                {
                    // Each node uses the first nine of its ten words; node 2, for example, reads
                    // words 20-28 and skips word 29.
                    rawData[k][l] = values[k * 10 + l] * par.aConvert;
                    // Only the middle group depends on the node's bit and is zero when the bit is
                    // clear; the first and last groups are always filled.
                    if (magic_raw[k] == 1)
                    {
                        rawData[k][l + 3] = values[k * 10 + l + 3] * par.wConvert;
                    }
                    else
                    {
                        rawData[k][l + 3] = 0.0;
                    }
                    rawData[k][l + 6] = values[k * 10 + l + 6] * par.mConvert;
                }
            }

            // The same permutation as ByteToDecQuaternion, so both decoders return nodes in one
            // order.
            rawData = ReOrder(rawData);
            magic_raw = ReOrder(magic_raw);

            return true;
        }
        
        /// <summary>
        /// Position i of the result takes node x[j] from the fixed table, each row passed through
        /// myFunc.Clone; arrays of any other length come back as the same reference.
        /// </summary>
        private double[][] ReOrder(double[][] x)
        {
            int length = x.Length;
            if (length == par.nodes_sensor)
            {
                double[][] reordered = new double[length][];

                reordered[0] = myFunc.Clone(x[0]);
                reordered[1] = myFunc.Clone(x[9]);
                reordered[2] = myFunc.Clone(x[10]);
                reordered[3] = myFunc.Clone(x[11]);
                reordered[4] = myFunc.Clone(x[12]);
                reordered[5] = myFunc.Clone(x[13]);
                reordered[6] = myFunc.Clone(x[14]);
                reordered[7] = myFunc.Clone(x[17]);
                reordered[8] = myFunc.Clone(x[1]);
                reordered[9] = myFunc.Clone(x[2]);
                reordered[10] = myFunc.Clone(x[15]);
                reordered[11] = myFunc.Clone(x[3]);
                reordered[12] = myFunc.Clone(x[4]);
                reordered[13] = myFunc.Clone(x[5]);
                reordered[14] = myFunc.Clone(x[16]);
                reordered[15] = myFunc.Clone(x[6]);
                reordered[16] = myFunc.Clone(x[7]);
                reordered[17] = myFunc.Clone(x[8]);

                return reordered;
            }
            else
            {
                return x;
            }
        }

        /// <summary>
        /// Same permutation as the jagged overload, for per-node flag or state bytes.
        /// </summary>
        private byte[] ReOrder(byte[] x)
        {
            int length = x.Length;
            if (length == par.nodes_sensor)
            {
                byte[] reordered = new byte[length];

                reordered[0] = x[0];
                reordered[1] = x[9];
                reordered[2] = x[10];
                reordered[3] = x[11];
                reordered[4] = x[12];
                reordered[5] = x[13];
                reordered[6] = x[14];
                reordered[7] = x[17];
                reordered[8] = x[1];
                reordered[9] = x[2];
                reordered[10] = x[15];
                reordered[11] = x[3];
                reordered[12] = x[4];
                reordered[13] = x[5];
                reordered[14] = x[16];
                reordered[15] = x[6];
                reordered[16] = x[7];
                reordered[17] = x[8];

                return reordered;
            }
            else
            {
                return x;
            }
        }

        /// <summary>
        /// Same permutation again, for one double per node.
        /// </summary>
        private double[] ReOrder(double[] x)
        {
            int length = x.Length;
            if (length == par.nodes_sensor)
            {
                double[] reordered = new double[length];

                reordered[0] = x[0];
                reordered[1] = x[9];
                reordered[2] = x[10];
                reordered[3] = x[11];
                reordered[4] = x[12];
                reordered[5] = x[13];
                reordered[6] = x[14];
                reordered[7] = x[17];
                reordered[8] = x[1];
                reordered[9] = x[2];
                reordered[10] = x[15];
                reordered[11] = x[3];
                reordered[12] = x[4];
                reordered[13] = x[5];
                reordered[14] = x[16];
                reordered[15] = x[6];
                reordered[16] = x[7];
                reordered[17] = x[8];

                return reordered;
            }
            else
            {
                return x;
            }
        }

        /// <summary>
        /// Inverse of ReOrder: each x[i] is written back to the index ReOrder read it from, so
        /// ReOrderBack(ReOrder(a)) restores the original order; rows are not cloned, so the result
        /// shares row arrays with x.
        /// </summary>
        public double[][] ReOrderBack(double[][] x)
        {
            int length = x.Length;
            if (length == par.nodes_sensor)
            {
                double[][] reordered = new double[length][];

                reordered[0] = x[0];
                reordered[9] = x[1];
                reordered[10] = x[2];
                reordered[11] = x[3];
                reordered[12] = x[4];
                reordered[13] = x[5];
                reordered[14] = x[6];
                reordered[17] = x[7];
                reordered[1] = x[8];
                reordered[2] = x[9];
                reordered[15] = x[10];
                reordered[3] = x[11];
                reordered[4] = x[12];
                reordered[5] = x[13];
                reordered[16] = x[14];
                reordered[6] = x[15];
                reordered[7] = x[16];
                reordered[8] = x[17];

                return reordered;
            }
            else
            {
                return x;
            }
        }

        /// <summary>
        /// Byte version of the inverse permutation; other lengths return x itself.
        /// </summary>
        public byte[] ReOrderBack(byte[] x)
        {
            int length = x.Length;
            if (length == par.nodes_sensor)
            {
                byte[] reordered = new byte[length];

                reordered[0] = x[0];
                reordered[9] = x[1];
                reordered[10] = x[2];
                reordered[11] = x[3];
                reordered[12] = x[4];
                reordered[13] = x[5];
                reordered[14] = x[6];
                reordered[17] = x[7];
                reordered[1] = x[8];
                reordered[2] = x[9];
                reordered[15] = x[10];
                reordered[3] = x[11];
                reordered[4] = x[12];
                reordered[5] = x[13];
                reordered[16] = x[14];
                reordered[6] = x[15];
                reordered[7] = x[16];
                reordered[8] = x[17];

                return reordered;
            }
            else
            {
                return x;
            }
        }

        /// <summary>
        /// Maps one reordered index to the frame index it came from, using the same table as
        /// ReOrder; for example 7 gives 17 and 10 gives 15.
        /// </summary>
        public byte ReOrderBack(byte n)
        {
            byte result = 0;
            switch (n)
            {
                case 0:
                    result = 0;
                    break;
                case 1:
                    result = 9;
                    break;
                case 2:
                    result = 10;
                    break;
                case 3:
                    result = 11;
                    break;
                case 4:
                    result = 12;
                    break;
                case 5:
                    result = 13;
                    break;
                case 6:
                    result = 14;
                    break;
                case 7:
                    result = 17;
                    break;
                case 8:
                    result = 1;
                    break;
                case 9:
                    result = 2;
                    break;
                case 10:
                    result = 15;
                    break;
                case 11:
                    result = 3;
                    break;
                case 12:
                    result = 4;
                    break;
                case 13:
                    result = 5;
                    break;
                case 14:
                    result = 16;
                    break;
                case 15:
                    result = 6;
                    break;
                case 16:
                    result = 7;
                    break;
                case 17:
                    result = 8;
                    break;
            }
            // Any n above 17 matches no case and yields 0, which cannot be told apart from the
            // result for 0.
            return result;
        }
    }
}
