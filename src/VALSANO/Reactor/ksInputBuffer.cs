/*
 * Reads primitives, strings and arrays in sequence from a byte array through one cursor, which
 * each Get advances by exactly the bytes it used, so fields must be read in the order they were
 * written. Numbers go through BitConverter and therefore use the machine's byte order. Strings
 * carry a 4-byte length prefix and arrays a 4-byte count, where -1 means null and 0 means an empty
 * array.
 */
using System;
using System.Text;

namespace VALSANO.Reactor
{
    public class ksInputBuffer
    {
        private byte[] m_buffer;
        private int m_offset;
        /// <summary>
        /// True only when the cursor sits exactly at the end of the data.
        /// </summary>
        public Boolean EndOfData { get { return m_offset == m_buffer.Length; } }

        public ksInputBuffer(byte[] data)
        {
            m_buffer = data;
            m_offset = 0;
        }

        public void Reset()
        {
            m_offset = 0;
        }

        public Boolean GetBool()
        {
            // Any nonzero byte reads as true.
            var value = m_buffer[m_offset] > 0;
            m_offset += 1;
            return value;
        }

        public byte GetByte()
        {
            byte value = m_buffer[m_offset];
            m_offset += 1;
            return value;
        }

        public char GetChar()
        {
            // A char takes two bytes here, sizeof(char).
            char value = BitConverter.ToChar(m_buffer, m_offset);
            m_offset += sizeof(char);
            return value;
        }

        public short GetShort()
        {
            short value = BitConverter.ToInt16(m_buffer, m_offset);
            m_offset += sizeof(short);
            return value;
        }

        public ushort GetUShort()
        {
            ushort value = BitConverter.ToUInt16(m_buffer, m_offset);
            m_offset += sizeof(ushort);
            return value;
        }

        public int GetInt()
        {
            int value = BitConverter.ToInt32(m_buffer, m_offset);
            m_offset += sizeof(int);
            return value;
        }

        public uint GetUInt()
        {
            uint value = BitConverter.ToUInt32(m_buffer, m_offset);
            m_offset += sizeof(uint);
            return value;
        }

        public long GetLong()
        {
            long value = BitConverter.ToInt64(m_buffer, m_offset);
            m_offset += sizeof(long);
            return value;
        }

        public ulong GetULong()
        {
            ulong value = BitConverter.ToUInt64(m_buffer, m_offset);
            m_offset += sizeof(ulong);
            return value;
        }

        public float GetFloat()
        {
            float value = BitConverter.ToSingle(m_buffer, m_offset);
            m_offset += sizeof(float);
            return value;
        }

        public double GetDouble()
        {
            double value = BitConverter.ToDouble(m_buffer, m_offset);
            m_offset += sizeof(double);
            return value;
        }

        public string GetString()
        {
            int payloadLength = GetInt();
            // A length of zero or less returns null after consuming only the 4-byte prefix, so an
            // empty string also reads back as null.
            if (payloadLength > 0)
            {
                string value = Encoding.UTF8.GetString(m_buffer, m_offset, payloadLength);
                m_offset += payloadLength;
                return value;
            }
            return null;
        }

        public bool[] GetBoolArray()
        {
            int length = GetInt();
            if (length == -1)
            {
                return null;
            }
            if (length == 0)
            {
                return new bool[] { };
            }
            // Booleans are packed eight to a byte, so this is length divided by 8, rounded up.
            // Example: 10 flags need 1 + (9 >> 3) = 2 bytes.
            int numBytesForBoolean = 1 + ((length - 1) >> 3);
            if (numBytesForBoolean > m_buffer.Length - m_offset)
            {
                throw new ArgumentException("Array length exceeds the remaining data.");
            }
            bool[] arrOutput = new bool[length];
            int b = 0;
            int j = 0;
            int i = 0;
            for (i = 0; i < numBytesForBoolean; i++)
            {
                b = m_buffer[m_offset + i];
                j = 0;
                while (length > 0 && j != 8)
                {
                    // Bit j of byte i, counting from the least significant bit, holds element i *
                    // 8 + j. The length countdown stops the last byte early, so with 10 flags only
                    // bits 0 and 1 of the second byte are read.
                    arrOutput[i * 8 + j] = (b & (1 << j)) > 0;
                    j++;
                    length--;
                }
            }
            // The cursor moves past whole bytes, so the unused bits in the last byte are ignored.
            m_offset += numBytesForBoolean;

            return arrOutput;
        }

        public byte[] GetByteArray()
        {
            return this.GetArray<byte>(sizeof(byte));
        }

        public char[] GetCharArray()
        {
            return this.GetArray<char>(sizeof(char));
        }

        public short[] GetShortArray()
        {
            return this.GetArray<short>(sizeof(short));
        }

        public ushort[] GetUShortArray()
        {
            return this.GetArray<ushort>(sizeof(ushort));
        }

        public int[] GetIntArray()
        {
            return this.GetArray<int>(sizeof(int));
        }

        public uint[] GetUIntArray()
        {
            return this.GetArray<uint>(sizeof(uint));
        }

        public long[] GetLongArray()
        {
            return this.GetArray<long>(sizeof(long));
        }

        public ulong[] GetULongArray()
        {
            return this.GetArray<ulong>(sizeof(ulong));
        }

        public float[] GetFloatArray()
        {
            return this.GetArray<float>(sizeof(float));
        }

        public double[] GetDoubleArray()
        {
            return this.GetArray<double>(sizeof(double));
        }

        public string[] GetStringArray()
        {
            int length = GetInt();
            if (length == -1)
            {
                return null;
            }
            if (length == 0)
            {
                return new string[] { };
            }
            // Each string needs at least its 4-byte prefix, so the count is limited to the
            // remaining bytes divided by 4. With 12 bytes left, at most 3 strings are accepted.
            if (length > (m_buffer.Length - m_offset) / 4)
            {
                throw new ArgumentException("Array length exceeds the remaining data.");
            }
            string[] values = new string[length];
            for (int i = 0; i < length; i++)
            {
                values[i] = GetString();
            }
            return values;
        }

        public Boolean TryGetObject<T>(T obj) where T : ksIBufferable
        {
            // A null array (count -1) returns false without touching obj, while an empty array is
            // still passed to FromBytes and returns true.
            byte[] data = GetByteArray();
            if (data != null)
            {
                obj.FromBytes(data);
                return true;
            }
            return false;
        }

        private T[] GetArray<T>(int sizeOf)
        {
            int length = GetInt();
            if (length == -1)
            {
                return null;
            }
            if (length == 0)
            {
                return new T[] { };
            }
            // Integer division rounds down, so with 10 bytes left at most 2 ints pass. The check
            // also keeps length * sizeOf within the remaining bytes.
            if (length > (m_buffer.Length - m_offset) / sizeOf)
            {
                throw new ArgumentException("Array length exceeds the remaining data.");
            }
            T[] output = new T[length];
            var bytesCopied = length * sizeOf;
            // BlockCopy copies raw bytes, so each element takes the machine's byte order, as the
            // single-value getters do.
            Buffer.BlockCopy(m_buffer, m_offset, output, 0, bytesCopied);
            m_offset += bytesCopied;
            return output;
        }
    }
}
