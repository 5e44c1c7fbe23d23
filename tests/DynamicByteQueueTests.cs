/*
 * Checks that the queue keeps only the first length bytes of each Enqueue and hands them out in
 * order.
 */
using Pridelio.CMCCommon;
using Xunit;

namespace Pridelio.ExternalApplicationUtil.Tests
{
    public class DynamicByteQueueTests
    {
        [Fact]
        public void DequeueGivesTheEnqueuedPrefixesInOrder()
        {
            DynamicByteQueue queue = new DynamicByteQueue();
            // The trailing 9s fall outside length and are never queued. That leaves 1, 2, 3, 4, 5,
            // so the second Dequeue gets just 5.
            queue.Enqueue(new byte[] { 1, 2, 3, 9 }, 3);
            queue.Enqueue(new byte[] { 4, 5, 9 }, 2);
            byte[] buffer = new byte[4];
            Assert.Equal(4, queue.Dequeue(buffer, 4));
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, buffer);
            Assert.Equal(1, queue.Dequeue(buffer, 4));
            Assert.Equal(5, buffer[0]);
        }
    }
}
