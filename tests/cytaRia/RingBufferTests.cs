using System;
using System.Linq;
using cytaRia;
using Xunit;

namespace cymeRo.Tests.cytaRia
{
    public class RingBufferTests
    {
        static int[] Items(RingBuffer<int> buffer)
        {
            return Enumerable.Range(0, buffer.Count).Select(i => buffer[i]).ToArray();
        }

        [Fact]
        public void AddingToAFullBufferDropsTheOldestItem()
        {
            var buffer = new RingBuffer<int>(3);
            buffer.Add(1);
            buffer.Add(2);
            Assert.False(buffer.IsFull);
            buffer.Add(3);
            buffer.Add(4);
            buffer.Add(5);

            Assert.True(buffer.IsFull);
            Assert.Equal(new[] { 3, 4, 5 }, Items(buffer));
        }

        [Fact]
        public void ItemsAreRemovedFromEitherEnd()
        {
            var buffer = new RingBuffer<int>(3);
            foreach (int i in new[] { 1, 2, 3, 4 })
            {
                buffer.Add(i);
            }

            buffer.RemoveFirst();
            buffer.RemoveLast();
            buffer.Add(7);

            Assert.Equal(new[] { 3, 7 }, Items(buffer));
            Assert.Throws<ArgumentOutOfRangeException>(() => buffer[2]);
            buffer.RemoveFirst();
            buffer.RemoveFirst();
            Assert.Throws<InvalidOperationException>(() => buffer.RemoveLast());
        }
    }
}
