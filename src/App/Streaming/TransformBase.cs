/*
 * Base for decoders that rebuild RowCount rows of RowLength bytes into WorkBuffer and then scatter
 * each row's bits into MappedOutput, the array handed back by Initialize. Process must fill
 * WorkBuffer before the CreateWorkers delegates run ApplyBitMap over their row ranges. The base
 * Process reads rows stored as length-prefixed low bytes and adds each one, as a delta, to the row
 * before it.
 */
using System;
using System.Collections.Generic;

namespace App.Streaming
{
    class TransformBase
    {
        protected byte[] MappedOutput;
        protected byte[] WorkBuffer;
        protected byte[] SourceData;
        protected List<uint> BitMap;
        protected int RowLength;
        protected int RowCount;
        public void Initialize(byte[] source, List<uint> bitMap, int rowLength, int rowCount, out byte[] output)
        {
            SourceData = source;
            WorkBuffer = new byte[rowLength * rowCount];
            // The caller's out array is the same array ApplyBitMap fills, and it starts zeroed
            // because ApplyBitMap only sets bits.
            MappedOutput = output = new byte[rowLength * rowCount];
            BitMap = bitMap;
            RowCount = rowCount;
            RowLength = rowLength;
        }

        public delegate void RowWork();
        private sealed class RowRange
        {
            public int Start;
            public int End;
            public TransformBase Owner;

            internal void Run()
            {
                for (int i = Start; i < End; i++)
                {
                    // ApplyBitMap takes a byte offset, so the row index is scaled here.
                    Owner.ApplyBitMap(i * Owner.RowLength);
                }
            }
        }

        public virtual void Process()
        {
            int from = 0;
            int to = RowLength;
            int pos = 0;
            byte[] row = new byte[RowLength];
            pos += ReadRow(pos, row);
            for (int i = 0; i < RowLength; i++)
            {
                WorkBuffer[i] = row[i];
            }
            for (int i = 1; i < RowCount; i++)
            {
                pos += ReadRow(pos, row);
                AddRow(from, to, row);
                from += RowLength;
                to += RowLength;
            }
        }
        /// <summary>
        /// Adds delta to the previous row as a little-endian number, with byte 0 lowest, carrying
        /// into the next byte; a carry out of the last byte is dropped. Example: [0xFE,0x00] plus
        /// [0x03,0x00] gives [0x01,0x01].
        /// </summary>
        private void AddRow(int fromOffset, int toOffset, byte[] delta)
        {
            uint previous = 0, current = 0, carry = 0;
            for(int i=0; i<RowLength; i++)
            {
                previous = WorkBuffer[fromOffset + i];
                current = delta[i];
                carry += previous + current;
                WorkBuffer[toOffset + i] = (byte)(carry & 0xff);
                carry >>= 8;
            }
        }
        /// <summary>
        /// Zeroes row first so that high bytes not stored count as 0, then copies len bytes;
        /// returns the bytes consumed, len + 1.
        /// </summary>
        private int ReadRow(int offset, byte[] row)
        {
            int len = SourceData[offset];
            Array.Clear(row, 0, RowLength);
            for (int i = 0; i < len; i++)
            {
                row[i] = SourceData[offset + i + 1];
            }
            return len + 1;
        }
        /// <summary>
        /// Bit i of the WorkBuffer row goes to bit BitMap[i] of the same row in MappedOutput, which
        /// is the reverse of ColumnEncoder.ProcessRow.
        /// </summary>
        public void ApplyBitMap(int offset)
        {
            int srcByte, srcBit, dstByte, dstBit;
            int count = BitMap.Count;
            for (int i = 0; i < count; i++)
            {
                srcByte = i / 8;
                srcBit = i % 8;
                dstByte = (int)BitMap[i] / 8;
                dstBit = (int)BitMap[i] % 8;
                if ((WorkBuffer[offset + srcByte] & (byte)(1 << srcBit)) > 0)
                {
                    MappedOutput[offset + dstByte] |= (byte)(1 << dstBit);
                }
            }
        }

        public RowWork[] CreateWorkers(int workerCount)
        {
            if (workerCount == 0) workerCount = 1;
            // Uses the same ceiling split as ColumnEncoder.CreateWorkers: 10 rows over 4 workers
            // gives ranges of 3, 3, 3 and 1.
            int rangeSize = RowCount / workerCount + (RowCount % workerCount > 0 ? 1 : 0);
            RowWork[] result = new RowWork[workerCount];
            for (int i = 0; i < workerCount; i++)
            {
                RowRange range = new RowRange();
                range.Owner = this;
                range.Start = i * rangeSize;
                range.End = range.Start + rangeSize;
                if (range.End >= RowCount)
                    range.End = RowCount;
                result[i] = new RowWork(range.Run);
            }
            return result;
        }
    }
}
