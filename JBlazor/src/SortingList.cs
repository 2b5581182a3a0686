/*
 * Keeps named sort items in an order where active items lead and inactive items follow, so an
 * item's position among the active ones gives its sort priority. Activating an item moves it just
 * after the last active item, and deactivating it moves it just behind the remaining active items.
 * The string overloads find an item by Name, and the item overloads find it with IndexOf. The
 * constructor's names are kept so DefaultSort can rebuild the starting list.
 */
using System.Collections.Generic;

namespace JBlazor
{
    public class SortingList:List<SortingListItem>
    {
        /// <summary>
        /// Kept only so DefaultSort can rebuild the same items in the same order.
        /// </summary>
        string[] names;
        public SortingList(string[] names)
        {
            this.names = names;
            foreach (string ar in names)
            {
                Add(new SortingListItem(ar));
            }
        }
        public void AddSort(string name)
        {
            int idx = FindIndex(i => i.Name == name);
            if (idx >= 0)
            {
                SortingListItem val = this[idx];
                if (val.Active == false)
                {
                    // The first inactive slot is at or before idx, because val itself is inactive,
                    // so the loop always finds one and returns. For example, [A*,B,C] with C added
                    // gives [A*,C*,B].
                    for (int i = 0; i < Count; i++)
                    {
                        if (this[i].Active == false)
                        {
                            val.Active = true;
                            // Removing before inserting is correct here only because i <= idx.
                            RemoveAt(idx);
                            Insert(i, val);
                            return;
                        }
                    }
                }
            }
        }
        public void AddSort(SortingListItem item)
        {
            int idx = IndexOf(item);
            if(idx >= 0)
            {
                if (item.Active == false)
                {
                    for (int i = 0; i < Count; i++)
                    {
                        if (this[i].Active == false)
                        {
                            item.Active = true;
                            RemoveAt(idx);
                            Insert(i, item);
                            return;
                        }
                    }
                }
            }
        }
        public void RemoveSort(string name)
        {
            int idx = FindIndex(i => i.Name == name);
            if (idx >= 0)
            {
                SortingListItem val = this[idx];
                if (val.Active == true)
                {
                    // Relies on active items sitting at the front, so the first inactive index i
                    // is after idx. For example, [A*,B*,C,D] with A removed: insert at 2 gives
                    // [A*,B*,A,C,D], and RemoveAt(0) leaves [B*,A,C,D].
                    for (int i = 0; i < Count; i++)
                    {
                        if (this[i].Active == false)
                        {
                            val.Active = false;
                            Insert(i, val);
                            RemoveAt(idx);
                            return;
                        }
                    }
                    // No inactive item exists, so the item goes to the end.
                    val.Active = false;
                    RemoveAt(idx);
                    Add(val);
                }
            }
        }
        public void RemoveSort(SortingListItem item)
        {
            int idx = IndexOf(item);
            if (idx >= 0)
            {
                if (item.Active == true)
                {
                    for (int i = 0; i < Count; i++)
                    {
                        if (this[i].Active == false)
                        {
                            item.Active = false;
                            Insert(i, item);
                            RemoveAt(idx);
                            return;
                        }
                    }
                    item.Active = false;
                    RemoveAt(idx);
                    Add(item);
                }
            }
        }
        public void SwitchDesc(string name)
        {
            SortingListItem item = Find(i => i.Name == name);
            // An unknown name is ignored.
            if(item != null)
            {
                item.Descending = !item.Descending;
            }
        }
        public void DefaultSort()
        {
            // Discards the old items with their Active and Descending flags and the current order.
            Clear();
            foreach (string ar in names)
            {
                Add(new SortingListItem(ar));
            }
        }
    }
}
