// Stand-in for a .NET Framework heap, which ClrMD 1.1 reads only from a Windows process or dump:
// one HashSet<T> laid out as the Framework does on x64, served through ClrMD's own abstract
// ClrHeap, ClrType and ClrInstanceField, substituted with NSubstitute.
using Microsoft.Diagnostics.Runtime;
using NSubstitute;
using System.Collections.Generic;
using System.Linq;

namespace Skyline.Debug.Helpers.ClrMd.Stubs
{
    public static class FrameworkHeap
    {
        public const ulong HashSetAddress = 0x1000;
        private const ulong SlotsAddress = 0x2000;

        public static ClrHeap WithHashSet(int lastIndex, params (int hashCode, ulong value)[] slots)
        {
            var memory = new Dictionary<ulong, object>
            {
                [HashSetAddress + 8] = slots.Length == 0 ? 0UL : SlotsAddress,
                [HashSetAddress + 16] = lastIndex,
                [HashSetAddress + 20] = slots.Count(slot => slot.hashCode >= 0),
            };
            for (int idx = 0; idx < slots.Length; idx++)
            {
                memory[SlotsAddress + 16 + 16 * (ulong)idx] = slots[idx].hashCode;
                memory[SlotsAddress + 24 + 16 * (ulong)idx] = slots[idx].value;
            }

            var type_hashset = Type(memory, ("m_slots", 0), ("m_lastIndex", 8), ("m_count", 12));
            var type_slot = Type(memory, ("hashCode", 0), ("value", 8));
            var type_slots = Substitute.For<ClrType>();
            type_slots.ComponentType.Returns(type_slot);
            type_slots.GetArrayElementAddress(0, 0).ReturnsForAnyArgs(call => (ulong)call[0] + 16 + 16 * (ulong)(int)call[1]);

            var heap = Substitute.For<ClrHeap>();
            heap.GetObjectType(HashSetAddress).Returns(type_hashset);
            heap.GetObjectType(SlotsAddress).Returns(type_slots);
            heap.GetObjectType(0).Returns((ClrType)null);
            return heap;
        }

        private static ClrType Type(Dictionary<ulong, object> memory, params (string name, ulong offset)[] fields)
        {
            var type = Substitute.For<ClrType>();
            foreach (var (name, offset) in fields)
            {
                var field = Substitute.ForPartsOf<ClrInstanceField>();
                // Field values come from the memory dictionary at object address plus offset, plus
                // 8 unless interior; convertStrings is ignored, and an address never written
                // throws KeyNotFoundException, whereas ClrMD reads the target's own memory.
                field.GetValue(0, false, false).ReturnsForAnyArgs(call => memory[(ulong)call[0] + offset + ((bool)call[1] ? 0UL : 8UL)]);
                type.GetFieldByName(name).Returns(field);
            }
            return type;
        }
    }
}
