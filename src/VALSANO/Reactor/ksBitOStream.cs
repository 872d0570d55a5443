using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace VALSANO.Reactor
{
    public class ksBitOStream
    {
        private List<byte> m_buffer;
        private int m_curBit;
        private int m_offset;

        /// <summary>
        /// Writes go into the caller's list. Bits are ORed into existing bytes, so a byte written
        /// twice combines both writes instead of replacing the first.
        /// </summary>
        public ksBitOStream(List<byte> buffer)
        {
            m_buffer = buffer;
            m_curBit = 7;
            m_offset = 0;
        }

        public void WriteBits(uint input, int bits)
        {
            // Counts above 32 are clamped.
            bits = Math.Min(bits, 32);

            // A write that fits in the current byte goes straight in. A longer write is split, top
            // bits first.
            if (bits <= m_curBit + 1)
            {
                // Ensure enough capacity in buffer to write bits.
                while (m_offset >= m_buffer.Count)
                {
                    // Capacity is at least doubled ahead of time so the Add calls below do not
                    // grow the list one step at a time. At offset 0 the capacity set here is 0,
                    // and Add handles the growth itself.
                    if (m_offset >= m_buffer.Capacity)
                        m_buffer.Capacity = m_offset * 2;
                    m_buffer.Add(0);
                }

                // The value is shifted so its lowest bit lands at m_curBit - bits + 1, and & 0xFF
                // keeps just this byte. Input bits above bits are not masked off.
                m_buffer[m_offset] |= (byte)((input << (m_curBit - bits + 1)) & 0xFF);
                m_curBit -= bits;
                if (m_curBit < 0)
                {
                    m_curBit = 7;
                    ++m_offset;
                }
            }
            else
            {
                // Fills the rest of the current byte with the top bits of input, then writes the
                // low bitsToWrite bits with a recursive call.
                byte bitsToWrite = (byte)(bits - (m_curBit + 1));
                // & 0xFF keeps the recursive call within one byte. For example, with 3 bits free
                // and 10 to write, bitsToWrite is 7 and input >> 7 supplies the top 3 bits.
                WriteBits((input >> bitsToWrite) & 0xFF, m_curBit + 1);
                // Higher bits of input are passed along as well. The next byte-sized write drops
                // them through its & 0xFF.
                WriteBits(input, bitsToWrite);
            }
        }

        public void WriteBits64(ulong input, int bits)
        {
            bits = Math.Min(bits, 64);

            if (bits <= m_curBit + 1)
            {
                // Ensure enough capacity in buffer to write bits.
                while (m_offset >= m_buffer.Count)
                {
                    if (m_offset >= m_buffer.Capacity)
                        m_buffer.Capacity = m_offset * 2;
                    m_buffer.Add(0);
                }

                m_buffer[m_offset] |= (byte)((input << (m_curBit - bits + 1)) & 0xFF);
                m_curBit -= bits;
                if (m_curBit < 0)
                {
                    m_curBit = 7;
                    ++m_offset;
                }
            }
            else
            {
                byte bitsToWrite = (byte)(bits - (m_curBit + 1));
                WriteBits64((input >> bitsToWrite) & 0xFF, m_curBit + 1);
                WriteBits64(input, bitsToWrite);
            }
        }

        public void WriteEncodedValue(uint input)
        {
            /// 2-bit encoding
            /// 00 -  uint (32 bits)
            /// 01 -  ushort (16 bits)
            /// 10 -  int (10 bits)
            /// 11 -  int (6 bit)

            if (input <= BitStreamConstants.UINT6_MAX) // check if can fit in 6 bits
            {
                WriteBits(BitStreamConstants.INT6, 2);    // 11 - 6bit value
                WriteBits(input, 6);
            }
            else if (input <= BitStreamConstants.UINT10_MAX) // check if it fits in 10 bits
            {
                WriteBits(BitStreamConstants.INT10, 2);    // 10 - 10bit value
                WriteBits(input, 10);
            }
            else if (input <= 0xFFFF) // check if can fit into 16 bits
            {
                WriteBits(BitStreamConstants.INT16, 2); // 01 - 16 bit value
                WriteBits(input, 16);
            }
            else // 32 bit value was needed
            {
                WriteBits(BitStreamConstants.INT32, 2);// 00 - 32 bit value
                WriteBits(input, 32);
            }
        }

        public void WriteEncodedValue(int input)
        {
            /// 2-bit encoding
            /// 00 -  int   (32 bits)
            /// 01 -  short (16 bits)
            /// 10 -  int   (10 bits)
            /// 11 -  int   (6 bit)

            if (input >= BitStreamConstants.INT6_MIN && input <= BitStreamConstants.INT6_MAX) // check if can fit in 6 bits
            {
                input -= BitStreamConstants.INT6_MIN;
                WriteBits(BitStreamConstants.INT6, 2);    // 11 - 6bit value
                WriteBits((uint)input, 6);
            }
            else if (input >= BitStreamConstants.INT10_MIN && input <= BitStreamConstants.INT10_MAX) // check if it fits in 10 bits
            {
                input -= BitStreamConstants.INT10_MIN;
                WriteBits(BitStreamConstants.INT10, 2);    // 10 - 10bit value
                WriteBits((uint)input, 10);
            }
            else if (input >= short.MinValue && input <= short.MaxValue) // check if can fit into 16 bits
            {
                // Subtracting short.MinValue maps -32768..32767 onto 0..65535.
                input -= short.MinValue;
                WriteBits(BitStreamConstants.INT16, 2); // 01 - 16 bit value
                WriteBits((uint)input, 16);
            }
            else // 32 bit value was needed
            {
                // Subtracting int.MinValue is integer overflow. It wraps unless checked arithmetic
                // is turned on, and that wrap is the intended mapping.
                input -= int.MinValue;
                WriteBits(BitStreamConstants.INT32, 2);// 00 - 32 bit value
                WriteBits((uint)input, 32);
            }
        }

        public void WriteEncodedValue(ulong input)
        {
            /// 2-bit encoding
            /// 00 -  ulong    (64 bits)
            /// 01 -  uint  (38 bits)
            /// 10 -  uint  (26 bits)
            /// 11 -  ushort(14 bit)

            if (input <= BitStreamConstants.UINT14_MAX) // check if can fit in 14 bits
            {
                WriteBits(BitStreamConstants.LONG14, 2);    // 11 - 14bit value
                WriteBits64(input, 14);
            }
            else if (input <= BitStreamConstants.UINT26_MAX) // check if it fits in 26 bits
            {
                WriteBits(BitStreamConstants.LONG26, 2);    // 10 - 26 bit value
                WriteBits64(input, 26);
            }
            else if (input <= BitStreamConstants.UINT38_MAX) // check if can fit into 38 bits
            {
                WriteBits(BitStreamConstants.LONG38, 2); // 01 - 38 bit value
                WriteBits64(input, 38);
            }
            else // 64 bit value was needed
            {
                WriteBits(BitStreamConstants.LONG64, 2);// 00 - 64 bit value
                WriteBits64(input, 64);
            }
        }

        public void WriteEncodedValue(long input)
        {
            /// 2-bit encoding
            /// 00 -  long  (64 bits)
            /// 01 -  int   (38 bits)
            /// 10 -  int   (26 bits)
            /// 11 -  int   (14 bit)

            if (input >= BitStreamConstants.INT14_MIN && input <= BitStreamConstants.INT14_MAX) // check if can fit in 14 bits
            {
                input -= BitStreamConstants.INT14_MIN;
                WriteBits(BitStreamConstants.LONG14, 2);    // 11 - 14bit value
                WriteBits64((ulong)input, 14);
            }
            else if (input >= BitStreamConstants.INT26_MIN && input <= BitStreamConstants.INT26_MAX) // check if it fits in 26 bits
            {
                input -= BitStreamConstants.INT26_MIN;
                WriteBits(BitStreamConstants.LONG26, 2);    // 10 - 26 bit value
                WriteBits64((ulong)input, 26);
            }
            else if (input >= BitStreamConstants.INT38_MIN && input <= BitStreamConstants.INT38_MAX) // check if can fit into 38 bits
            {
                input -= BitStreamConstants.INT38_MIN;
                WriteBits(BitStreamConstants.LONG38, 2); // 01 - 38 bit value
                WriteBits64((ulong)input, 38);
            }
            else // 64 bit value was needed
            {
                // As in the 32-bit case, subtracting long.MinValue wraps to give the biased
                // unsigned value.
                input -= long.MinValue;
                WriteBits(BitStreamConstants.LONG64, 2);// 00 - 64 bit value
                WriteBits64((ulong)input, 64);
            }
        }

        public void WriteEncodedValue(string input)
        {
            // Null is written as an empty string, so the reader gets "" back, not null.
            if (input == null)
            {
                input = "";
            }
            byte[] strBytes = Encoding.UTF8.GetBytes(input);
            // The prefix is the UTF-8 byte count, not the character count.
            WriteEncodedValue((uint)strBytes.Length);
            foreach (var b in strBytes)
            {
                WriteBits(b, 8);
            }
        }

        public void WriteMultiType(ksMultiType input)
        {
            MultiTypeSerializer.Serialize(input, this);
        }

        /// <summary>
        /// Skipping the rest of the byte leaves its unwritten bits as they are. No byte is added
        /// until the next write.
        /// </summary>
        public void Align()
        {
            if (m_curBit != 7)
            {
                m_curBit = 7;
                ++m_offset;
            }
        }

        public void SeekOffset(int offset)
        {
            m_offset += offset;
            m_offset = Math.Max(m_offset, 0);
            m_curBit = 7;
        }

        public void Seek(int position)
        {
            m_offset = position;
            m_offset = Math.Max(m_offset, 0);
            m_curBit = 7;
        }

        public void SeekBit(int bit)
        {
            bit = Math.Max(bit, 0);
            m_offset = bit / 8;
            m_curBit = 7 - (bit % 8);
        }

        public int GetPosition()
        {
            return m_offset;
        }

        public int GetBitPosition()
        {
            return m_offset * 8 + 7 - m_curBit;
        }
    }
}
