/*
 * Decodes big-endian byte packets from a multi-node sensor frame into per-node quaternions, scaled
 * raw readings, supply voltage and temperatures. Array sizes come from par.nodes_sensor, and scale
 * factors come from par. ByteToDecQuaternion reads flag bits at offsets 10 and 11 and quaternion
 * words from offset 12, then reads raw blocks for flagged nodes. ByteToDecRaw reads one flag byte
 * at offset 10 and ten words per node from offset 11. Both return false, leaving the outputs
 * unassigned, when the buffer is shorter than their fixed layout.
 */
using UnityEngine;
using System;

namespace GarreVik
{
    class BytesAnalysis_Hand
    {

        public BytesAnalysis_Hand()
        {

        }

        public bool ByteToDecQuaternion(byte[] bytes, ref double[][] quaternion, ref byte[] magic_quaternion, ref double[][] rawData, ref byte[] magic_raw, ref double voltage, ref byte[] AbnormalState)
        {
            int len = bytes.Length;
            // The minimum length is a 12-byte header, plus eight quaternion bytes per node, plus
            // four trailing bytes; six nodes need 64 bytes.
            if (len < 16 + par.nodes_sensor * 8) return false;

            quaternion = new double[par.nodes_sensor][];
            magic_quaternion = new byte[par.nodes_sensor];
            rawData = new double[par.nodes_sensor][];
            magic_raw = new byte[par.nodes_sensor];
            AbnormalState = new byte[par.nodes_sensor];

            voltage = 0;
            // The voltage is an unsigned big-endian word starting four bytes from the end, so
            // bytes 0x01,0x2C give 300 * voltageConvert.
            voltage = (UInt16)(bytes[len - 4] << 8 | bytes[len - 3]) * par.voltageConvert;

            int index = 10;
            for (int i = 0; i < par.nodes_sensor; i++)
            {
                //flag
                magic_quaternion[i] = (byte)((bytes[index] >> i) & 0x01);
                // Bit i of byte 10 is node i's quaternion flag, and bit i of byte 11 is its
                // raw-data flag.
                magic_raw[i] = (byte)((bytes[index + 1] >> i) & 0x01);
            }
            index = 12;
            int count = par.nodes_sensor * 4;
            double[] values = new double[count];
            int k = 0;
            // Each pair of bytes becomes one signed big-endian 16-bit value, for four values per
            // node.
            for (int i = 0; i < count * 2 - 1; i += 2)
            {
                values[k] = (short)(bytes[index + i] << 8 | bytes[index + 1 + i]) / 1.0;
                k++;
            }

            for (int i = 0; i < par.nodes_sensor; i++)
            {
                quaternion[i] = new double[4];
                AbnormalState[i] = 0xff;
                for (int j = 0; j < 4; j++)
                {
                    quaternion[i][j] = values[i * 4 + j] * par.qConvert;
                }
                // A first component outside ±1.05 is shifted back by 2.1 and marked 1 (too high)
                // or 2 (too low); 1.2 becomes -0.9 with state 1. Otherwise the state stays 0xff.
                if (quaternion[i][0] > 1.05)
                {
                    quaternion[i][0] = quaternion[i][0] - 2.1;
                    AbnormalState[i] = 1;
                }
                else if (quaternion[i][0] < -1.05)
                {
                    quaternion[i][0] = quaternion[i][0] + 2.1;
                    AbnormalState[i] = 2;
                }
                // A cleared quaternion flag forces the state to 0, overriding any wrap mark.
                if (magic_quaternion[i] == 0)
                    AbnormalState[i] = 0;
            }

            //Data Array
            index = 12 + par.nodes_sensor * 8;
            // Raw blocks are counted from the bytes left after the quaternions and the four
            // trailer bytes, at 18 bytes (nine words) each. With six nodes and 100 bytes this
            // gives (100-64)/18 = 2, and a partial block is dropped.
            int rawSensorCount = (len - 16 - par.nodes_sensor * 8) / 18;
            if (rawSensorCount < 0)
                rawSensorCount = 0;

            count = rawSensorCount * 9;
            double[] raw = new double[count];
            int ii = 0;
            for (int i = 0; i < count * 2 - 1; i += 2)
            {
                raw[ii] = (short)(bytes[index + i] << 8 | bytes[index + 1 + i]) / 1.0;
                ii++;
            }
            ii = 0;
            //2.load rawdata
            for (int number = 0; number < par.nodes_sensor; number++)
            {
                rawData[number] = new double[9];
                // Blocks are handed out in order only to nodes whose raw flag is 1, until the
                // blocks run out, so the block index ii differs from the node index. All other
                // nodes keep an all-zero array.
                if (magic_raw[number] == 1 && ii < rawSensorCount)
                {
                    for (int axis = 0; axis < 3; axis++)
                    {
                        rawData[number][axis] = raw[ii * 9 + axis] * par.aConvert;
                        rawData[number][axis + 3] = raw[ii * 9 + axis + 3] * par.wConvert;
                        rawData[number][axis + 6] = raw[ii * 9 + axis + 6] * par.mConvert;
                    }


                    ii++;
                }
            }
            return true;
        }

        public bool ByteToDecRaw(byte[] bytes, ref double[][] rawData, ref byte[] magic_raw, ref double[] temperature)
        {
            // This layout needs 11 header bytes, 20 bytes (ten words) per node and two further
            // bytes.
            if (bytes.Length < 13 + par.nodes_sensor * 20) return false;

            rawData = new double[par.nodes_sensor][];
            magic_raw = new byte[par.nodes_sensor];
            temperature = new double[par.nodes_sensor];

            int index = 10;
            for (int i = 0; i < par.nodes_sensor; i++)
            {
                //flag
                magic_raw[i] = (byte)((bytes[index] >> i) & 0x01);
            }
            //data
            index = 11;
            int nums = par.nodes_sensor * 10;
            double[] raw = new double[nums];
            int ii = 0;
            // Each node's ten words are three scaled by aConvert, three by wConvert, three by
            // mConvert, and one by temperatureConvert.
            for (int i = 0; i < 2 * nums - 1; i += 2)
            {
                raw[ii] = (short)(bytes[index + i] << 8 | bytes[index + 1 + i]) / 1.0;
                ii++;
            }
            //2.load rawdata
            for (int i = 0; i < par.nodes_sensor; i++)
            {
                rawData[i] = new double[9];
                for (int j = 0; j < 3; j++)
                {
                    rawData[i][j] = raw[i * 10 + j] * par.aConvert;
                    // Only slots 3–5 depend on the raw flag and are zeroed when it is clear; the
                    // other slots and the temperature are always filled.
                    if (magic_raw[i] == 1)
                    {
                        rawData[i][j + 3] = raw[i * 10 + j + 3] * par.wConvert;
                    }
                    else
                    {
                        rawData[i][j + 3] = 0;
                    }
                    rawData[i][j + 6] = raw[i * 10 + j + 6] * par.mConvert;
                }
                temperature[i] = raw[i * 10 + 9] * par.temperatureConvert;
            }

            return true;
        }

        private double[][] ReOrder(double[][] x)
        {
            int len = x.Length;
            if(len==6)
            {
                double[][] y = new double[len][];
                // Each row goes through myFunc.Clone, keeping the same row order.
                y[0] = myFunc.Clone(x[0]);            
                y[1] = myFunc.Clone(x[1]);
                y[2] = myFunc.Clone(x[2]);            
                y[3] = myFunc.Clone(x[3]);
                y[4] = myFunc.Clone(x[4]);            
                y[5] = myFunc.Clone(x[5]);

                return y;
            }
            else
            {
                // For any length other than six, the same array reference is returned instead of a
                // new one.
                return x;
            }
        }
        private byte[] ReOrder(byte[] x)
        {
            int len = x.Length;
            if (len == 6)
            {
                byte[] y = new byte[len];
                y[0] = x[0];
                y[1] = x[1];
                y[2] = x[2];
                y[3] = x[3];
                y[4] = x[4];
                y[5] = x[5];

                return y;
            }
            else
            {
                return x;
            }
        }
        private double[] ReOrder(double[] x)
        {
            int len = x.Length;
            if (len == 6)
            {
                double[] y = new double[len];
                y[0] = x[0];
                y[1] = x[1];
                y[2] = x[2];
                y[3] = x[3];
                y[4] = x[4];
                y[5] = x[5];

                return y;
            }
            else
            {
                return x;
            }
        }
    }
}
