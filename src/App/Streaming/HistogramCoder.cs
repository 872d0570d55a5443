/*
 * Counts how many rows have each bit position set, ranks the positions set at least once, and
 * serialises that ranking. Counting is split across workers by byte column, and each worker writes
 * only the eight counters of its own columns; ComputeStats must run after all of them. Encode
 * writes ranked to EncodedData and Decode reads it back, while LoadShared takes a list set
 * statically through SetSharedData instead.
 */
using System;
using System.Collections.Generic;

namespace App.Streaming
{
    class HistogramCoder
    {
        private byte[] encoded;
        private byte[] source;
        /// <summary>
        /// counts[column*8 + bit] is the number of rows that have that bit set, with eight counters
        /// per byte.
        /// </summary>
        private uint[] counts;
        private List<SymbolStat> stats = new List<SymbolStat>();
        private List<uint> ranked = new List<uint>();
        private int rowLength;
        private int rowCount;
        public byte[] EncodedData
        {
            get { return encoded; }
            set { encoded = value; }
        }
        /// <summary>
        /// ranked and stats are cleared here because ComputeStats only appends to them.
        /// </summary>
        public void Initialize(byte[] data, int length, int count)
        {
            source = data;
            ranked.Clear();
            stats.Clear();
            rowCount = count;
            rowLength = length;
            counts = new uint[rowLength * 8];
        }
        public delegate void HistogramWork();
        private sealed class HistogramRange
        {
            public int Start;
            public int End;
            public HistogramCoder Owner;

            internal void Run()
            {
                for (int i = Start; i < End; i++)
                {
                    Owner.CountNibbles(i);
                }
            }
        }
        public HistogramWork[] CreateWorkers(int workerCount)
        {
            if (workerCount == 0) workerCount = 1;
            // Ranges cover byte columns, not rows: 10 columns over 4 workers gives ranges of 3,
            // with the last being [9,10).
            int rangeSize = rowLength / workerCount + (rowLength % workerCount > 0 ? 1 : 0);
            HistogramWork[] result = new HistogramWork[workerCount];
            for (int i = 0; i < workerCount; i++)
            {
                HistogramRange range = new HistogramRange();
                range.Owner = this;
                range.Start = i * rangeSize;
                range.End = range.Start + rangeSize;
                if (range.End >= rowLength)
                    range.End = rowLength;
                result[i] = new HistogramWork(range.Run);
            }
            return result;
        }

        public void CountNibbles(int column)
        {
            // Low-nibble counts go to counters column*8 to column*8+3 and high-nibble counts to +4
            // to +7, matching bit numbers 0 to 7 of the byte.
            int low = column * 8;
            int high = low + 4;
            byte lowNibble, highNibble;
            for (int i = 0; i < rowCount; i++)
            {
                lowNibble = (byte)(source[column + i * rowLength] & 0xf);
                highNibble = (byte)((source[column + i * rowLength] >> 4) & 0xf);
                AddNibbleCounts(lowNibble, low);
                AddNibbleCounts(highNibble, high);
            }
        }

        /// <summary>
        /// Adds one to counts[index + b] for each set bit b of the nibble; 0xb (bits 0, 1 and 3)
        /// increments index, index+1 and index+3. Values above 0xf throw, and CountNibbles never
        /// passes them because it masks with 0xf.
        /// </summary>
        public void AddNibbleCounts(byte nibble, int index)
        {
            switch (nibble)
            {
                case 0x0: return;
                case 0x1: counts[index] += 1; return;
                case 0x2: counts[index + 1] += 1; return;
                case 0x3: counts[index] += 1; counts[index + 1] += 1; return;
                case 0x4: counts[index + 2] += 1; return;
                case 0x5: counts[index] += 1; counts[index + 2] += 1; return;
                case 0x6: counts[index + 1] += 1; counts[index + 2] += 1; return;
                case 0x7: counts[index] += 1; counts[index + 1] += 1; counts[index + 2] += 1; return;
                case 0x8: counts[index + 3] += 1; return;
                case 0x9: counts[index] += 1; counts[index + 3] += 1; return;
                case 0xa: counts[index + 1] += 1; counts[index + 3] += 1; return;
                case 0xb: counts[index] += 1; counts[index + 1] += 1; counts[index + 3] += 1; return;
                case 0xc: counts[index + 2] += 1; counts[index + 3] += 1; return;
                case 0xd: counts[index] += 1; counts[index + 2] += 1; counts[index + 3] += 1; return;
                case 0xe: counts[index + 1] += 1; counts[index + 2] += 1; counts[index + 3] += 1; return;
                case 0xf: counts[index] += 1; counts[index + 1] += 1; counts[index + 2] += 1; counts[index + 3] += 1; return;
                default: throw new Exception("Nibble value too high: " + nibble);
            }
        }
        private struct SymbolStat
        {
            public uint Symbol;
            public double Variance;
            public double Probability;
        }
        /// <summary>
        /// For each bit position with a non-zero count, p is the fraction of rows with that bit set
        /// and p(1-p) is its variance; positions never set get no entry. Example: with 4 rows, a
        /// count of 2 gives p 0.5 and variance 0.25, which ranks ahead of a count of 4 with
        /// variance 0.
        /// </summary>
        public void ComputeStats()
        {
            uint symbol = 0;
            double rows = rowCount;
            foreach (var count in counts)
            {
                if (count > 0)
                {
                    SymbolStat stat;
                    stat.Symbol = symbol;
                    stat.Probability = count / rows;
                    stat.Variance = stat.Probability * (1 - stat.Probability);
                    stats.Add(stat);
                }
                symbol++;
            }
            // Highest variance comes first; ties go to the higher probability and then to the
            // lower bit position, so equal stats still sort in a fixed order.
            stats.Sort(delegate (SymbolStat left, SymbolStat right)
            {
                if (left.Variance == right.Variance)
                {
                    if (left.Probability == right.Probability)
                    {
                        if (left.Symbol < right.Symbol) return -1;
                        return 1;
                    }
                    if (left.Probability > right.Probability) return -1;
                    return 1;
                }
                if (left.Variance > right.Variance) return -1;
                return 1;
            });
            foreach (var entry in stats)
            {
                ranked.Add(entry.Symbol);
            }
        }

        /// <summary>
        /// Returns the list itself, not a copy. Initialize clears it in place, while Decode and
        /// LoadShared swap in a new list that earlier callers don't see.
        /// </summary>
        public List<uint> GetRankedSymbols()
        {
            return ranked;
        }

        /// <summary>
        /// Entry width follows the bit count rowLength*8: up to 255 bits uses 1 byte, up to 65535
        /// uses 2 bytes, and anything above uses 4; zero throws. Example: rowLength 40 gives 320
        /// bits and 2-byte entries.
        /// </summary>
        public void Encode()
        {
            uint size = 0; //Byte length of each entry
            uint count = (uint)ranked.Count; //Number of definitions
            uint bits = (uint)(rowLength * 8); //Number of bits the original input has
            if (bits > ushort.MaxValue && bits <= uint.MaxValue)
            {
                size = 4;
            }
            else if (bits > byte.MaxValue && bits <= ushort.MaxValue)
            {
                size = 2;
            }
            else if (bits > 0 && bits <= byte.MaxValue)
            {
                size = 1;
            }
            else
            {
                throw new Exception("The number of bits in the object is wrong: " + bits);
            }
            // Layout is a 2-byte entry count, a 1-byte entry width, then the entries, for 3 +
            // count*size bytes in all.
            encoded = new byte[3 + count * size];
            int pos = 0;
            WriteValue(encoded, count, 2, ref pos);
            encoded[pos] = (byte)size;
            pos++;
            for (int i = 0; i < count; i++)
            {
                WriteValue(encoded, ranked[i], size, ref pos);
            }
        }
        private void WriteValue(byte[] target, uint value, uint size, ref int pos)
        {
            // Keeps the first size bytes of BitConverter's output, which are the low-order bytes
            // on little-endian machines.
            byte[] bytes = BitConverter.GetBytes(value);
            for (int i = 0; i < size; i++)
            {
                target[pos + i] = bytes[i];
            }
            pos += (int)size;
        }
        /// <summary>
        /// Reads the layout written by Encode from EncodedData and replaces ranked with a new list.
        /// </summary>
        public void Decode()
        {
            int pos = 0;
            int count = (int)ReadValue(encoded, ref pos, 2);
            ranked = new List<uint>(count);
            uint size = ReadValue(encoded, ref pos, 1);
            for (int i = 0; i < count; i++)
            {
                ranked.Add(ReadValue(encoded, ref pos, size));
            }
        }
        /// <summary>
        /// Reads 1, 2 or 4 bytes at pos and advances pos by that width; any other width throws.
        /// </summary>
        private uint ReadValue(byte[] data, ref int pos, uint size)
        {
            switch (size)
            {
                case 1:
                    byte oneByte = data[pos];
                    pos += (int)size;
                    return oneByte;
                case 2:
                    ushort twoBytes = BitConverter.ToUInt16(data, pos);
                    pos += (int)size;
                    return twoBytes;
                case 4:
                    uint fourBytes = BitConverter.ToUInt32(data, pos);
                    pos += (int)size;
                    return fourBytes;
                default: throw new Exception("Trying to read bytes with a wrong length: " + size);
            }
        }

        /// <summary>
        /// Copies the static list, so later SetSharedData calls don't change this instance.
        /// SetSharedData must have accepted data first, because the List constructor throws on
        /// null.
        /// </summary>
        public void LoadShared()
        {
            ranked = new List<uint>(sharedSymbols);
        }

        private static List<uint> sharedSymbols;
        /// <summary>
        /// Reads data as consecutive 4-byte values shared by all instances. A length not divisible
        /// by 4 returns early and keeps any earlier list.
        /// </summary>
        public static void SetSharedData(byte[] data)
        {
            if ((data.Length % 4) != 0) return;
            sharedSymbols = new List<uint>();
            for (int i = 0; i < data.Length; i += 4)
            {
                sharedSymbols.Add(BitConverter.ToUInt32(data, i));
            }
        }
    }
}
