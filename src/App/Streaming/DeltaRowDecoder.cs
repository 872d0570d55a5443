/*
 * Reverses ColumnEncoder.BuildOutput: each row takes its stored low bytes from SourceData and
 * fills the rest from the row rebuilt just before it.
 */
using System;

namespace App.Streaming
{
    class DeltaRowDecoder : TransformBase
    {
        public override void Process()
        {
            int to = 0;
            int from = 0;
            int len = SourceData[from];
            from++;
            Buffer.BlockCopy(SourceData, from, WorkBuffer, to, len);
            from += len;
            to += RowLength;
            for (int i = 1; i < RowCount; i++)
            {
                len = SourceData[from];
                from++;
                Buffer.BlockCopy(SourceData, from, WorkBuffer, to, len);
                from += len;
                // Bytes from len upward are copied from row i-1, which is already complete.
                Buffer.BlockCopy(WorkBuffer, (i - 1) * RowLength + len, WorkBuffer, to + len, RowLength - len);
                to += RowLength;
            }
        }
    }
}
