/*
 * Drop-down list for any item type. Labels come from GetItemLabel, and the button toggles the
 * list. Choosing an item stores it, reports it through SelectionChanged and closes the list.
 */
using Microsoft.AspNetCore.Components;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ralrorex.GUI.Shared
{
    public partial class NewSelect<TItem>
    {
        [Parameter] public List<TItem> Items { get; set; }
        [Parameter] public int VisibleItems { get; set; }
        [Parameter] public Func<TItem, string> GetItemLabel { get; set; }
        [Parameter] public string Style { get; set; } = "";
        private TItem selectedItem;
        [Parameter] public TItem SelectedItem {
            get {
                return selectedItem;
            }
            set {
                selectedItem = value;
                // A null selection falls back to the first item, or to default when the list is
                // empty, so Items must already be non-null when null is assigned.
                if (selectedItem == null) selectedItem = Items.FirstOrDefault();
            }
        }
        [Parameter] public System.Action<TItem> SelectionChanged { get; set; }

        private bool showDropDown;

        private string GetDropDownStyle() {
            // Each row gets 3rem, capped at the item count; e.g. VisibleItems 5 with 3 items gives
            // 9rem. Zero or less leaves the height unset.
            if (VisibleItems > 0) return $"height: {System.Math.Min(VisibleItems, Items.Count) * 3}rem; overflow-y:auto;";
            return "";
        }

        private void Select(TItem item) {
            SelectedItem = item;
            SelectionChanged?.Invoke(item);
            HideDropDown();
        }

        private void Toggle() {
            showDropDown = !showDropDown;
            StateHasChanged();
        }
        private void HideDropDown() {
            showDropDown = false;
            StateHasChanged();
        }

        private string GetActualName() {
            if (selectedItem == null) return "";
            return GetText(selectedItem);
        }

        private string GetText(TItem item) {
            string text = GetItemLabel?.Invoke(item);
            // A missing label function and a null label both render as an empty string.
            if (text != null) return text;
            return "";
        }



    }
}
