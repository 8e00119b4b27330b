/*
 * Checks that HashSetHelper over a substituted Framework heap yields only the values of slots with
 * non-negative hash codes below lastIndex, and nothing for an empty set.
 */
using Skyline.Debug.Helpers.ClrMd.Stubs;
using Xunit;

namespace Skyline.Debug.Helpers.ClrMd.Tests
{
    public class HashSetHelperTests
    {
        [Fact]
        public void EnumerateEntries_YieldsLiveSlotsBeforeLastIndex()
        {
            // Slot 1 is dropped for its negative hash code, slot 3 for lying at lastIndex.
            var heap = FrameworkHeap.WithHashSet(3, (7, 0x5000), (-1, 0x5010), (0, 0x5020), (9, 0x5030));

            var entries = new HashSetHelper(heap, FrameworkHeap.HashSetAddress).EnumerateEntries();

            Assert.Equal(new ulong[] { 0x5000, 0x5020 }, entries);
            Assert.Empty(new HashSetHelper(FrameworkHeap.WithHashSet(0), FrameworkHeap.HashSetAddress).EnumerateEntries());
        }
    }
}
