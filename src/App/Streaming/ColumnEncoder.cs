/*
 * Permutes the bits of each row, sorts the permuted rows, and serialises them so that each row
 * after the first stores only the low bytes that differ from the row before it. Call order is
 * Initialize, then the delegates from CreateWorkers (each calls ProcessRow on its own rows), then
 * SortRows, then BuildOutput, whose bytes end up in Output. SortRows reorders only the order list
 * of row indices, so mapped stays in the original row order.
 */
using System;
using System.Collections.Generic;

namespace App.Streaming
{
    class ColumnEncoder
    {
        private byte[] source;
        private byte[] mapped;
        private List<int> order;
        private List<uint> bitMap;
        private int rowLength;
        private int rowCount;
        private List<byte> result = new List<byte>();
        public List<byte> Output
        {
            get { return result; }
        }
        public void Initialize(List<uint> map, int length, int count, byte[] data)
        {
            source = data;
            bitMap = map;
            rowCount = count;
            rowLength = length;
            // mapped must start zeroed because ProcessRow only ever sets bits.
            mapped = new byte[rowLength * rowCount];
            Array.Clear(mapped, 0, rowLength * rowCount);
            order = new List<int>();
            for (int i = 0; i < rowCount; i++)
                order.Add(i);
        }
        public delegate void ColumnWork();
        private sealed class ColumnRange
        {
            public int Start;
            public int End;
            public ColumnEncoder Owner;

            internal void Run()
            {
                for (int i = Start; i < End; i++)
                {
                    Owner.ProcessRow(i);
                }
            }
        }

        /// <summary>
        /// Output bit i of the row takes source bit bitMap[i], counting from bit 0 of byte 0;
        /// TransformBase.ApplyBitMap applies the reverse mapping. Each call writes only bytes
        /// offset to offset + rowLength - 1, so separate worker ranges write separate bytes.
        /// </summary>
        public void ProcessRow(int row)
        {
            int offset = row * rowLength;
            int srcByte, srcBit, dstByte, dstBit;
            int count = bitMap.Count;
            for (int i = 0; i < count; i++)
            {
                srcByte = (int)bitMap[i] / 8;
                srcBit = (int)bitMap[i] % 8;
                dstByte = i / 8;
                dstBit = i % 8;
                if ((source[offset + srcByte] & (byte)(1 << srcBit)) > 0)
                {
                    mapped[offset + dstByte] |= (byte)(1 << dstBit);
                }
            }
        }

        public ColumnWork[] CreateWorkers(int workerCount)
        {
            if (workerCount == 0) workerCount = 1;
            // Ceiling division: 10 rows over 4 workers gives ranges of 3, namely [0,3), [3,6),
            // [6,9) and [9,10). With more workers than rows, the surplus ranges come out empty.
            int rangeSize = rowCount / workerCount + (rowCount % workerCount > 0 ? 1 : 0);
            ColumnWork[] result = new ColumnWork[workerCount];
            for (int i = 0; i < workerCount; i++)
            {
                ColumnRange range = new ColumnRange();
                range.Owner = this;
                range.Start = i * rangeSize;
                range.End = range.Start + rangeSize;
                if (range.End >= rowCount)
                    range.End = rowCount;
                result[i] = new ColumnWork(range.Run);
            }
            return result;
        }

        public void SortRows()
        {
            order.Sort(delegate (int left, int right)
            {
                return CompareRows(left, right);
            });
        }

        public void BuildOutput()
        {
            // Layout is a byte holding rowLength, then the first sorted row whole, then for each
            // next row a length byte and that many low bytes; the higher bytes equal the previous
            // row's. DeltaRowDecoder reads this back.
            int prev = order[0];
            int cur;
            result.Clear();
            result.Add((byte)rowLength);
            for (int i = 0; i < rowLength; i++)
                result.Add(mapped[prev * rowLength + i]);
            byte length;
            for (int i = 1; i < rowCount; i++)
            {
                prev = order[i - 1];
                cur = order[i];
                length = (byte)(rowLength - 1);
                // Scans down from the top byte while bytes match. Stopping at 0 and then adding 1
                // means at least one byte is written, even for identical rows. Example: previous
                // [1,2,3,4] and current [5,2,9,4] match at the top byte and differ at byte 2, so
                // length is 3 and bytes 5, 2, 9 are written.
                while (mapped[prev * rowLength + length] == mapped[cur * rowLength + length] && length > 0)
                {
                    length--;
                }
                length++;
                result.Add(length);
                if (length > 0)
                {
                    for (int s = 0; s < length; s++)
                        result.Add(mapped[cur * rowLength + s]);
                }
            }
        }

        /// <summary>
        /// Writes to diff the value at mapped[second..] minus the value at mapped[first..], least
        /// significant byte first, with borrow. first and second are byte offsets into mapped, not
        /// row indices. Example: [0x05,0x01] subtracted from [0x03,0x02] gives [0xFE,0x00], since
        /// 0x0203 - 0x0105 = 0xFE.
        /// </summary>
        private void Subtract(int first, int second, byte[] diff)
        {
            int pos = 0;
            byte previous = 0, current = 0;
            byte borrow = 0;
            uint value = 0;
            for (int i = 0; i < rowLength; i++)
            {
                previous = mapped[first];
                current = mapped[second];
                if (previous > current - borrow)
                {
                    value = 256 - (uint)previous + (uint)current - borrow;
                    borrow = 1;
                }
                else
                {
                    value = (uint)current - (uint)previous - (uint)borrow;
                    borrow = 0;
                }
                diff[pos] = (byte)(value & 0xff);
                first++;
                second++;
                pos++;
            }
        }
        /// <summary>
        /// Compares rows as little-endian numbers: bytes are checked from the last one down, and
        /// the first difference decides.
        /// </summary>
        private int CompareRows(int first, int second)
        {
            int len = rowLength;
            int pos = first * rowLength + len - 1;
            int pos2 = second * rowLength + len - 1;
            while (len > 0)
            {
                if (mapped[pos] == mapped[pos2])
                {
                    pos--;
                    pos2--;
                    len--;
                }
                else
                {
                    if (mapped[pos] < mapped[pos2]) return -1;
                    else return 1;
                }
            }
            return 0;
        }
        /// <summary>
        /// Appends row with its trailing zero bytes dropped, as a length byte followed by the kept
        /// bytes, and returns how many bytes were appended. An all-zero row appends just a 0. A
        /// trimmed length of 256 or more appends nothing and returns 0. TransformBase.ReadRow reads
        /// this form.
        /// </summary>
        private int AppendRow(byte[] row)
        {
            int len = rowLength;
            for(int i=rowLength-1; i>=0; i--)
            {
                if (row[i] != 0) break;
                else len--;
            }
            if (len >= 0 && len < 256)
            {
                result.Add((byte)len);
                if(len > 0)
                {
                    for (int i = 0; i < len; i++)
                        result.Add(row[i]);
                    return len + 1;
                }
                return 1;
            }
            return 0;
        }
    }
}
