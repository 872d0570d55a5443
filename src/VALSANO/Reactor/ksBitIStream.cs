/*
 * Reads values from a byte list bit by bit, taking the most significant bit of each byte first,
 * with no gap between values unless Align is called. m_offset is the current byte and m_curBit the
 * index, from 7 down to 0, of the next bit in it; every read and every seek updates both. The
 * encoded readers first take a 2-bit width code and then a payload of that width, and the signed
 * ones subtract a bias from the payload. A string is an encoded length followed by that many UTF-8
 * bytes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace VALSANO.Reactor
{
    /// <summary>
    /// Organizes data so as to have next bit to read on the left.
    /// </summary>
    public class ksBitIStream
    {
        private IList<byte> m_data;
        private int m_curBit;
        private int m_offset;

        public ksBitIStream(IList<byte> data)
        {
            m_data = data;
            // Starting at bit 7 means the first read takes the top bit of byte 0.
            m_curBit = 7;
            m_offset = 0;
        }

        public uint ReadBits(int bits)
        {
            uint val = 0;
            ReadBits(ref val, bits);
            return val;
        }

        public ulong ReadBits64(int bits)
        {
            ulong val = 0;
            ReadBits64(ref val, bits);
            return val;
        }

        private void ReadBits(ref uint output, int bits)
        {
            // When the request fits in what is left of the current byte, one shift and mask
            // extract it, and the result is added into output's low bits, which the caller has
            // cleared by shifting. Example: byte 0xB2 (10110010) with m_curBit 7 and bits 3 gives
            // (0xB2 >> 5) & 7 = 5, binary 101, and m_curBit drops to 4.
            if (bits <= m_curBit + 1)
            {
                // shift the current bit index's bit to the end of the current output field
                // shift all bits after the last bit to read out of the current byte
                // isolate the bits to read with the use of the mask
                output += (uint)((m_data[m_offset] >> (m_curBit - bits + 1)) & ((1 << bits) - 1));
                m_curBit -= bits;
                // Once all eight bits of a byte are used, the cursor moves to the top bit of the
                // next byte.
                if (m_curBit < 0)
                {
                    m_curBit = 7;
                    m_offset++;
                }
            }
            else
            {
                // read the rest of the byte
                uint bitsToRead = (uint)(m_curBit + 1);
                // Otherwise the rest of the current byte is read first, then output is shifted
                // left to make room and the remaining bits are read recursively. The shift is
                // capped at 8 because the recursive call reads at most one byte before it shifts
                // again. Example: 20 bits from a fresh byte reads 8 and shifts 8; the call for the
                // other 12 reads 8, shifts 4 and reads the last 4, which leaves the first byte 12
                // bits up.
                ReadBits(ref output, (int)bitsToRead);

                // read the rest of the bits
                output = output << (bits - bitsToRead > 8 ? 8 : (int)(bits - bitsToRead));
                ReadBits(ref output, (int)(bits - bitsToRead));
            }
        }

        private void ReadBits64(ref ulong output, int bits)
        {
            if (bits <= m_curBit + 1)
            {
                // The int mask cannot overflow, because this branch handles at most 8 bits.
                output += (ulong)((m_data[m_offset] >> (m_curBit - bits + 1)) & ((1 << bits) - 1));
                m_curBit -= bits;
                if (m_curBit < 0)
                {
                    m_curBit = 7;
                    m_offset++;
                }
            }
            else
            {
                uint bitsToRead = (uint)(m_curBit + 1);
                ReadBits64(ref output, (int)(bitsToRead));
                output = output << (int)(bits - bitsToRead > 8 ? 8 : (int)(bits - bitsToRead));
                ReadBits64(ref output, (int)(bits - bitsToRead));
            }
        }

        /// <summary>
        /// The width code is read first and then a payload of the chosen width, so the stream must
        /// sit on the exact bit where the code was written.
        /// </summary>
        public uint ReadEncodedUInt()
        {
            /// 2-bit encoding
            /// 00 -  uint (32 bits)
            /// 01 -  ushort (16 bits)
            /// 10 -  int (10 bits)
            /// 11 -  int (6 bit)
            uint val = 0;

            uint code = 0;
            ReadBits(ref code, 2);

            switch (code)
            {
                case BitStreamConstants.INT32:
                    ReadBits(ref val, 32);
                    break;
                case BitStreamConstants.INT16:
                    ReadBits(ref val, 16);
                    break;
                case BitStreamConstants.INT10:
                    ReadBits(ref val, 10);
                    break;
                case BitStreamConstants.INT6:
                    ReadBits(ref val, 6);
                    break;
            }
            return val;
        }

        public int ReadEncodedInt()
        {
            /// 2-bit encoding
            /// 00 -  int   (32 bits)
            /// 01 -  short (16 bits)
            /// 10 -  int   (10 bits)
            /// 11 -  int   (6 bit)
            uint inVal = 0;
            int outVal = 0;

            uint code = 0;
            ReadBits(ref code, 2);

            switch (code)
            {
                case BitStreamConstants.INT32:
                    // In the default unchecked context this 32-bit sum wraps around, so raw 0 maps
                    // to int.MinValue and raw 0x80000000 maps to 0.
                    ReadBits(ref inVal, 32);
                    // The writer added a bias to shift signed values into unsigned range, and this
                    // removes it. For example, 10-bit raw 500 gives 500 + INT10_MIN = -12.
                    outVal = (int)inVal + int.MinValue;
                    break;
                case BitStreamConstants.INT16:
                    // Example: a 16-bit raw 0 gives short.MinValue, -32768, and a raw 32768 gives
                    // 0.
                    ReadBits(ref inVal, 16);
                    outVal = (int)inVal + short.MinValue;
                    break;
                case BitStreamConstants.INT10:
                    ReadBits(ref inVal, 10);
                    outVal = (int)inVal + BitStreamConstants.INT10_MIN;
                    break;
                case BitStreamConstants.INT6:
                    ReadBits(ref inVal, 6);
                    outVal = (int)inVal + BitStreamConstants.INT6_MIN;
                    break;
            }
            return outVal;
        }

        public ulong ReadEncodedULong()
        {
            /// 2-bit encoding
            /// 00 -  ulong    (64 bits)
            /// 01 -  uint  (38 bits)
            /// 10 -  uint  (26 bits)
            /// 11 -  ushort(14 bit)
            ulong val = 0;

            uint code = 0;
            ReadBits(ref code, 2);

            switch (code)
            {
                case BitStreamConstants.LONG64:
                    ReadBits64(ref val, 64);
                    break;
                case BitStreamConstants.LONG38:
                    ReadBits64(ref val, 38);
                    break;
                case BitStreamConstants.LONG26:
                    ReadBits64(ref val, 26);
                    break;
                case BitStreamConstants.LONG14:
                    ReadBits64(ref val, 14);
                    break;
            }
            return val;
        }

        public long ReadEncodedLong()
        {
            /// 2-bit encoding
            /// 00 -  long (64 bits)
            /// 01 -  int  (38 bits)
            /// 10 -  int  (26 bits)
            /// 11 -  int  (14 bits)
            ulong inVal = 0;
            long outVal = 0;

            uint code = 0;
            ReadBits(ref code, 2);

            switch (code)
            {
                case BitStreamConstants.LONG64:
                    ReadBits64(ref inVal, 64);
                    // This uses the same bias on 64 bits: raw 0 maps to long.MinValue, and the
                    // unchecked sum wraps for larger raw values.
                    outVal = (long)inVal + long.MinValue;
                    break;
                case BitStreamConstants.LONG38:
                    ReadBits64(ref inVal, 38);
                    outVal = (long)inVal + BitStreamConstants.INT38_MIN;
                    break;
                case BitStreamConstants.LONG26:
                    ReadBits64(ref inVal, 26);
                    outVal = (long)inVal + BitStreamConstants.INT26_MIN;
                    break;
                case BitStreamConstants.LONG14:
                    ReadBits64(ref inVal, 14);
                    outVal = (long)inVal + BitStreamConstants.INT14_MIN;
                    break;
            }
            return outVal;
        }

        public string ReadEncodedString()
        {
            uint size = ReadEncodedUInt() ;
            // The length is checked against GetRemaining, the count of bytes from the current one
            // onward, before the array is allocated.
            if (size > GetRemaining())
            {
                throw new ArgumentOutOfRangeException("size", "Encoded string length exceeds the remaining data.");
            }
            byte[] strBytes = new byte[size];
            for (int i = 0; i < strBytes.Length; ++i)
            {
                // Each byte is read 8 bits at a time from the current bit, so the string does not
                // have to start on a byte boundary.
                strBytes[i] = (byte)ReadBits(8);
            }
            return Encoding.UTF8.GetString(strBytes);
        }

        public ksMultiType ReadMultiType()
        {
            ksMultiType data = new ksMultiType();
            MultiTypeSerializer.Deserialize(data, this);
            return data;
        }

        public void Align()
        {
            // At a byte boundary this does nothing; in the middle of a byte it skips the unread
            // low bits.
            if (m_curBit != 7)
            {
                m_curBit = 7;
                ++m_offset;
            }
        }

        /// <summary>
        /// Moves by whole bytes from the current byte, clamps at 0, and always restarts at bit 7,
        /// so any bit position within a byte is dropped.
        /// </summary>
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
            // Example: bit 13 gives byte 1 and m_curBit 7 - 5 = 2, and GetBitPosition then returns
            // 1 * 8 + 7 - 2 = 13 again.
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

        public int GetRemaining()
        {
            // The byte at m_offset is counted even if some of its bits have already been read.
            return m_data.Count() - m_offset;
        }
    }
}
