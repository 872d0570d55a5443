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
                    Owner.ApplyBitMap(i * Owner.RowLength);
                }
            }
        }

        public virtual void Process()
        {
            int from = 0;
            int to = 1;
            int pos = 0;
            byte[] temp = new byte[RowLength];
            pos += ReadRow(pos, temp);
            for (int i = 0; i < RowLength; i++)
            {
                WorkBuffer[i] = temp[i];
            }
            to = RowLength;
            for (int i = 1; i < RowCount; i++)
            {
                pos += ReadRow(pos, temp);
                AddRow(from, to, temp);
                from += RowLength;
                to += RowLength;
            }
        }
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
        public void ApplyBitMap(int offset)
        {
            int idx_from, idx_to, bi_from, bi_to;
            int count = BitMap.Count;
            for (int i = 0; i < count; i++)
            {
                idx_from = i / 8;
                idx_to = i % 8;
                bi_from = (int)BitMap[i] / 8;
                bi_to = (int)BitMap[i] % 8;
                if ((WorkBuffer[offset + idx_from] & (byte)(1 << idx_to)) > 0)
                {
                    MappedOutput[offset + bi_from] |= (byte)(1 << bi_to);
                }
            }
        }

        public RowWork[] CreateWorkers(int workerCount)
        {
            if (workerCount == 0) workerCount = 1;
            int rangeSize = RowCount / workerCount + (RowCount % workerCount > 0 ? 1 : 0);
            RowWork[] result = new RowWork[workerCount];
            for (int i = 0; i < workerCount; i++)
            {
                RowRange tmp = new RowRange();
                tmp.Owner = this;
                tmp.Start = i * rangeSize;
                tmp.End = tmp.Start + rangeSize;
                if (tmp.End >= RowCount)
                    tmp.End = RowCount;
                result[i] = new RowWork(tmp.Run);
            }
            return result;
        }
    }
}
