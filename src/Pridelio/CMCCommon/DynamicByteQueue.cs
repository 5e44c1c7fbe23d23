using System;
using System.Collections.Generic;

namespace Pridelio.CMCCommon
{
    /// <summary>
    /// A growable first-in first-out queue of bytes.
    /// </summary>
    public class DynamicByteQueue
    {
        private List<byte> bytes = new List<byte>();

        public int Count
        {
            get { return this.bytes.Count; }
        }

        /// <summary>
        /// Appends the first length bytes of data.
        /// </summary>
        public void Enqueue(byte[] data, int length)
        {
            this.bytes.AddRange(new ArraySegment<byte>(data, 0, length));
        }

        /// <summary>
        /// Removes up to count bytes from the head into buffer and returns how many were removed.
        /// </summary>
        public int Dequeue(byte[] buffer, int count)
        {
            int taken = Math.Min(count, this.bytes.Count);
            this.bytes.CopyTo(0, buffer, 0, taken);
            this.bytes.RemoveRange(0, taken);
            return taken;
        }
    }
}
