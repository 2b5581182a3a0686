/*
 * Holds a panel's flat list of buttons and its button groups keyed by group Id, and raises
 * callbacks on additions, removals and reordering. Groups live in a ConcurrentDictionary;
 * ButtonGroupsRepairIds moves entries whose key no longer matches the group's Id. Button and group
 * Order values are compacted into 0..n-1 sequences by RemoveButton, RepairOrder and
 * RaiseOrderChanged.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace Ralrorex.Core
{
    public class PushButtonPanel
    {
        public System.Action OrderChanged;
        public Action<PushButtonGroup> ButtonGroupAdded;
        public Action<PushButtonGroup> ButtonGroupRemoved;
        public event EventHandler ButtonAdded;
        public event EventHandler ButtonRemoved;

        public int Id { get; set; }
        public int RowCount { get; set; }
        public List<PushButton> Buttons { get; set; }
        public ConcurrentDictionary<int, PushButtonGroup> ButtonGroups { get; set; }
        public string Name { get; set; } = "";
        public string Description { get; set; } = "";

        public PushButtonPanel(string name, int rowCount, string description)
        {
            this.Name = name;
            this.RowCount = rowCount;
            this.Description = description;

            Buttons = new List<PushButton>();
            ButtonGroups = new ConcurrentDictionary<int, PushButtonGroup>();
        }

        public PushButtonPanel(int id, string name, int rowCount, string description)
        {
            this.Id = id;
            this.Name = name;
            this.RowCount = rowCount;
            this.Description = description;

            Buttons = new List<PushButton>();
            ButtonGroups = new ConcurrentDictionary<int, PushButtonGroup>();
        }

        public void AddButtonGroup(PushButtonGroup buttonGroup)
        {
            // A group whose Id is already a key is ignored, and ButtonGroupAdded is not raised for
            // it.
            if (!ButtonGroups.ContainsKey(buttonGroup.Id))
            {
                ButtonGroups.TryAdd(buttonGroup.Id, buttonGroup);
                this.ButtonGroupAdded?.Invoke(buttonGroup);
            }
        }
        /// <summary>
        /// For example, a group added while its Id was 0 and later given Id 7 moves from key 0 to
        /// key 7. If key 7 is already taken, TryAdd fails and the entry stays under its old key.
        /// ConcurrentDictionary allows changes during this enumeration.
        /// </summary>
        public void ButtonGroupsRepairIds()
        {
            foreach (KeyValuePair<int, PushButtonGroup> entry in this.ButtonGroups)
            {
                if (entry.Key != entry.Value.Id)
                {
                    if (ButtonGroups.TryAdd(entry.Value.Id, entry.Value))
                        ButtonGroups.TryRemove(entry.Key, out _);
                }
            }
        }
        public void RemoveButtonGroup(PushButtonGroup buttonGroup)
        {
            if (ButtonGroups.ContainsKey(buttonGroup.Id))
            {
                ButtonGroups.TryRemove(buttonGroup.Id, out _);
                this.ButtonGroupRemoved?.Invoke(buttonGroup);
            }
        }
        public void AddButton(PushButton button)
        {
            Buttons.Add(button);
            ButtonAdded?.Invoke(this, new EventArgs());
        }

        public void RemoveButton(PushButton button)
        {
            // Buttons are matched by Id, not by reference.
            int index = Buttons.FindIndex((PushButton b) => b.Id == button.Id);
            if (index >= 0)
            {
                Buttons.RemoveAt(index);

                // Renumbers the remaining buttons by their previous order. For example, orders
                // 0,1,2,3 with 1 removed become 0,1,2. Only ButtonRemoved is raised, not
                // OrderChanged.
                int i = 0;
                foreach (PushButton b in Buttons.OrderBy(b => b.Order))
                {
                    b.Order = i;
                    i++;
                }

                ButtonRemoved?.Invoke(this, new EventArgs());
            }
        }
        public void RepairOrder()
        {
            int i = 0;
            bool fire = false;
            foreach (PushButton b in Buttons.OrderBy(b => b.Order))
            {
                // The non-short-circuit | keeps renumbering every later button once one has
                // changed. Orders 0,2,5 become 0,1,2 and raise OrderChanged, while an already
                // compact list raises nothing.
                if (b.Order != i | fire)
                {
                    b.Order = i;
                    fire = true;
                }

                i++;
            }
            if (fire) OrderChanged?.Invoke();
        }
        public void RaiseOrderChanged()
        {
            int i = 0;
            bool fire = false;

            // The values are snapshotted with ToList before sorting. Each group whose Order
            // differs from its position gets that position, so orders 3 and 7 become 0 and 1.
            // OrderChanged is raised even when nothing changed.
            foreach (PushButtonGroup b in ButtonGroups.Values.ToList().OrderBy(b => b.Order))
            {
                if (b.Order != i | fire)
                    b.Order = i;

                i++;
            }

            OrderChanged?.Invoke();
        }
    }
}
