/*
 * Holds one item read from troop XML: its index into the slot name table, its item id, the roster
 * index it belongs to, and whether that roster is civilian.
 */
namespace CustomTroop
{
    internal class EquipmentRecord
    {
        internal int index { get; set; }

        internal string itemId { get; set; }

        internal int equipmentSet { get; set; }

        internal bool isCivilan { get; set; }

        public EquipmentRecord(int index, string itemId, int equipmentSet, bool isCivilan = false)
        {
            this.index = index;
            this.itemId = itemId;
            this.equipmentSet = equipmentSet;
            this.isCivilan = isCivilan;
        }
    }
}
