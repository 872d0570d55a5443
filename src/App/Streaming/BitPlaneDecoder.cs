/*
 * Rebuilds RowCount rows of RowLength bytes into WorkBuffer from a packed stream. The stream has a
 * width flag, then one bit count per later row, with row bits stored backwards from the end of
 * SourceData. The first row is stored whole. Each later row starts as a copy of the row before it,
 * and only its lowest bits, as many as its header entry gives, are replaced.
 */
using System;
using System.Collections.Generic;

namespace App.Streaming
{
    class BitPlaneDecoder : TransformBase
    {
        public override void Process()
        {
            List<uint> bitLengths = new List<uint>(RowCount - 1);
            // A first byte of 1 means one-byte header entries; any other value means two-byte
            // entries from offset 1, so entry i sits at i*2-1.
            if (SourceData[0] == 1)
            {
                for (int i = 1; i < RowCount; i++) bitLengths.Add(SourceData[i]);
            }
            else
            {
                for (int i = 1; i < RowCount; i++) bitLengths.Add(BitConverter.ToUInt16(SourceData, i * 2 - 1));
            }
            int length = SourceData.Length;
            int readPos = length - 1;
            byte[] row = new byte[RowLength];
            // The first row is the last RowLength bytes of SourceData, kept in order.
            for (int j = RowLength - 1; j >= 0; j--)
            {
                row[j] = SourceData[readPos];
                readPos--;
            }
            for (int i = 0; i < RowLength; i++)
                WorkBuffer[i] = row[i];
            // bitPos counts the bits already consumed from the end of SourceData.
            int bitPos = RowLength * 8;
            int byteIndex, bitCount, bitOffset;
            uint bits;
            for (int i = 1; i < RowCount; i++)
            {
                bits = bitLengths[i - 1];
                // Example: 13 bits gives byteIndex 1 and bitCount 5, so the low 5 bits of row[1]
                // and all of row[0] are replaced.
                byteIndex = (int)bits / 8;
                bitCount = (int)bits % 8;
                bitOffset = bitPos % 8;
                readPos = length - 1 - (bitPos / 8);
                if (bitCount != 0)
                {
                    // Clears the low bitCount bits, then ORs in the next bitCount stream bits,
                    // taken from the current byte after its bitOffset used bits; a read crossing a
                    // byte boundary takes the rest from the byte before.
                    row[byteIndex] >>= bitCount;
                    row[byteIndex] <<= bitCount;
                    byte part = SourceData[readPos];
                    part <<= bitOffset;
                    part >>= (8 - bitCount);
                    row[byteIndex] |= part;
                    if (bitOffset + bitCount == 8) readPos--;
                    if (bitOffset + bitCount > 8)
                    {
                        readPos--;
                        row[byteIndex] |= (byte)(SourceData[readPos] >> (16 - bitOffset - bitCount));
                    }
                    bitPos += bitCount;
                    bitOffset = bitPos % 8;
                }
                byteIndex--;
                if (byteIndex >= 0)
                {
                    if (bitOffset == 0)
                    {
                        Buffer.BlockCopy(SourceData, readPos - byteIndex, row, 0, byteIndex + 1);
                    }
                    else
                    {
                        for (int r = byteIndex; r >= 0; r--)
                        {
                            row[r] = (byte)((SourceData[readPos] << bitOffset) | (SourceData[readPos - 1] >> (8 - bitOffset)));
                            readPos--;
                        }
                    }
                    bitPos += (byteIndex + 1) * 8;
                }
                // row is copied out here but kept as the base for the next row.
                for (int r = 0; r < RowLength; r++) WorkBuffer[i * RowLength + r] = row[r];
            }
        }
    }
}
