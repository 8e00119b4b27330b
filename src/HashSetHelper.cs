/*
 * Lists the elements of a hash set object in a ClrMD heap snapshot by walking its internal slot
 * array. The constructor looks up the field handles and slot array type once, and EnumerateEntries
 * then reads the current m_slots and m_lastIndex on each call and yields the value of every
 * occupied slot.
 */
using Microsoft.Diagnostics.Runtime;
using System.Collections.Generic;

namespace Skyline.Debug.Helpers.ClrMd
{
    public class HashSetHelper
    {
        private readonly ClrHeap _heap;
        private readonly ulong _address_hashset;

        private readonly ClrType _type;
        private readonly ClrInstanceField _field_slots;
        private readonly ClrInstanceField _field_lastIndex;
        private readonly ClrInstanceField _field_count;
        private readonly ClrInstanceField _field_slot_hashcode;
        private readonly ClrInstanceField _field_slot_value;
        private readonly ClrType _type_slots;
        public HashSetHelper(ClrHeap heap, ulong address)
        {
            _heap = heap;
            _address_hashset = address;

            _type = _heap.GetObjectType(address);
            _field_slots = _type.GetFieldByName("m_slots");
            // The slot array type is read from the live m_slots object; a set that has never held an
            // item has none, and with m_lastIndex of 0 its slot fields are never read.
            _type_slots = _heap.GetObjectType((ulong)_field_slots.GetValue(_address_hashset));
            _field_lastIndex = _type.GetFieldByName("m_lastIndex");
            _field_count = _type.GetFieldByName("m_count");

            // When there is no slot array, these stay null.
            _field_slot_hashcode = _type_slots?.ComponentType.GetFieldByName("hashCode");
            _field_slot_value = _type_slots?.ComponentType.GetFieldByName("value");
        }

        public IEnumerable<ulong> EnumerateEntries()
        {
            var address_slots = (ulong)_field_slots.GetValue(_address_hashset);
            int lastIdx = (int)_field_lastIndex.GetValue(_address_hashset);
            int count = (int)_field_count.GetValue(_address_hashset);

            // Only slots below m_lastIndex have ever been filled; later slots are not read.
            for (int idx = 0; idx < lastIdx; idx++)
            {
                ulong entry = _type_slots.GetArrayElementAddress(address_slots, idx);
                // The true flag marks entry as an address inside the array, where the slot struct
                // has no object header.
                int hashCode = (int)_field_slot_hashcode.GetValue(entry, true);
                // Slots with a negative hashCode are skipped; with lastIdx 3 and slot 1 at -1,
                // only the values of slots 0 and 2 are yielded.
                if (hashCode >= 0)
                {
                    ulong value = (ulong)_field_slot_value.GetValue(entry, true);
                    yield return value;
                }
            }
        }
    }
}
