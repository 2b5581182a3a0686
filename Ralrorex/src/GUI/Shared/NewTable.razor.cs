/*
 * Renders a generic table of Items with optional per-column search inputs and an optional checkbox
 * selection column. Labels set the columns, keyed 0, 1, 2 in order, and GetItemCellLabel supplies
 * the text for each cell by item and column key. The searchedItems list holds the visible rows
 * wrapped with their selected flag. Typing in a search box rebuilds that list through SearchFunc,
 * keeping earlier selections, and each selection change recomputes the header's select-all flag.
 * SelectedItems reads the same list, so it returns only rows that pass the current search.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

using Ralrorex.Core;

namespace Ralrorex.GUI.Shared
{
  public partial class NewTable<TItem> : ComponentBase
  {
    [Parameter]
    public List<TItem> Items { get; set; }
    [Parameter]
    public List<string> Labels { get; set; }
    [Parameter]
    public string Style { get; set; }
    [Parameter]
    public Func<TItem, int, string> GetItemCellLabel { get; set; }
    [Parameter]
    public Func<TItem, int, string, bool> SearchFunc { get; set; }
    [Parameter]
    public bool SearchLine { get; set; }
    [Parameter]
    public bool SelectionColumn { get; set; }
    [Parameter]
    public bool Ordering { get; set; }
    [Parameter]
    public Action<TItem> OnClick { get; set; }

    /// <summary>
    /// Visible rows after searching, each paired with its checkbox state; rebuilt by SearchItems
    /// and filled by Initialize.
    /// </summary>
    private List<ItemSelection<TItem>> searchedItems;
    /// <summary>
    /// Column key to label text; keys are positions in Labels.
    /// </summary>
    private Dictionary<int, string> columns;
    /// <summary>
    /// Column key to current search text, starting as "" for every column.
    /// </summary>
    private Dictionary<int, string> searchValues;
    private bool selectAll;

    // ---- Methods

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
      builder.OpenElement(0, "div");
      builder.AddAttribute(1, "class", "_new-table");
      builder.AddAttribute(2, "style", Style);

      builder.OpenElement(3, "div");
      builder.AddAttribute(4, "class", "labels-row");
      if (SelectionColumn)
      {
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "style", "text-align: center; cursor: pointer; user-select: none; width: 3rem;");
        // Clicking the header cell toggles every row; the checkbox's own change event sets the
        // value directly, and its click is stopped so the cell's handler does not toggle a second
        // time.
        builder.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectAll(!selectAll)));
        builder.OpenElement(8, "input");
        builder.AddAttribute(9, "style", "cursor:pointer;");
        builder.AddAttribute(10, "type", "checkbox");
        builder.AddAttribute(11, "checked", selectAll);
        builder.AddAttribute(12, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, value => SelectAll((bool)value.Value)));
        builder.AddEventStopPropagationAttribute(13, "onclick", true);
        builder.CloseElement();
        builder.CloseElement();
      }
      foreach (KeyValuePair<int, string> column in columns)
      {
        builder.OpenElement(14, "div");
        builder.AddContent(15, column.Value);
        builder.CloseElement();
      }
      builder.CloseElement();

      if (SearchLine)
      {
        builder.OpenElement(16, "div");
        builder.AddAttribute(17, "class", "search-row");
        if (SelectionColumn)
        {
          builder.AddMarkupContent(18, "<div></div>");
        }
        foreach (KeyValuePair<int, string> column in columns)
        {
          // Copied into a local so each search box's callback holds its own column key.
          int columnIndex = column.Key;
          builder.OpenElement(19, "div");
          builder.OpenComponent<NewInputText>(20);
          builder.AddAttribute(21, "Value", searchValues[columnIndex]);
          builder.AddAttribute(22, "OnChange", new Action<string>(value => ChangeSearchItems(columnIndex, value)));
          builder.AddAttribute(23, "Placeholder", guiTextmanager.GetTextFirstUpper(321, controlPanel.Settings.Language));
          builder.CloseComponent();
          builder.CloseElement();
        }
        builder.CloseElement();
      }

      foreach (ItemSelection<TItem> item in searchedItems)
      {
        builder.OpenElement(24, "div");
        builder.AddAttribute(25, "class", "item-row");
        // A row click flips that row's selection and fires OnClick; the checkbox stops click
        // propagation so ticking it does not also trigger the row handler.
        builder.AddAttribute(26, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectItem(item, !item.Selected)));
        if (SelectionColumn)
        {
          builder.OpenElement(27, "div");
          builder.AddAttribute(28, "class", "selection");
          builder.OpenElement(29, "input");
          builder.AddAttribute(30, "type", "checkbox");
          builder.AddAttribute(31, "checked", item.Selected);
          builder.AddAttribute(32, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, value => { item.Selected = (bool)value.Value; }));
          builder.AddEventStopPropagationAttribute(33, "onclick", true);
          builder.CloseElement();
          builder.CloseElement();
        }
        foreach (KeyValuePair<int, string> column in columns)
        {
          builder.OpenElement(34, "div");
          builder.OpenElement(35, "div");
          builder.AddContent(36, GetItemCellLabel(item.Item, column.Key));
          builder.CloseElement();
          builder.CloseElement();
        }
        builder.CloseElement();
      }

      builder.CloseElement();
    }

    protected override void OnInitialized() => Initialize();

    protected override void OnParametersSet()
    {
    }

    public List<TItem> SelectedItems()
    {
      List<TItem> result = new List<TItem>();

      foreach (ItemSelection<TItem> itemSelection in searchedItems)
      {
        if (itemSelection.Selected)
        {
          result.Add(itemSelection.Item);
        }
      }

      return result;
    }

    /// <summary>
    /// Needs Labels and Items to be non-null. Every row starts unselected.
    /// </summary>
    private void Initialize()
    {
      columns = new Dictionary<int, string>();
      searchValues = new Dictionary<int, string>();
      foreach (string label in Labels)
      {
        columns.Add(columns.Count, label);
        searchValues.Add(searchValues.Count, "");
      }

      searchedItems = new List<ItemSelection<TItem>>();
      foreach (TItem item in Items)
      {
        searchedItems.Add(new ItemSelection<TItem>(item: item, selected: false));
      }
    }

    private void SelectAll(bool value)
    {
      selectAll = value;

      foreach(ItemSelection<TItem> itemSelection in searchedItems)
      {
        itemSelection.Selected = value;
      }

      StateHasChanged();
    }

    /// <summary>
    /// OnClick is invoked before the flag changes, so the callback sees the row's previous Selected
    /// value.
    /// </summary>
    private void SelectItem(ItemSelection<TItem> item, bool value)
    {
      OnClick?.Invoke(item.Item);

      item.Selected = value;

      CheckSelection();
    }

    /// <summary>
    /// selectAll ends true only if every visible row is selected. Example: three rows with two
    /// selected gives false; an empty list gives true.
    /// </summary>
    private void CheckSelection()
    {
      selectAll = true;

      foreach (ItemSelection<TItem> itemSelection in searchedItems)
      {
        if (itemSelection.Selected == false)
        {
          selectAll = false;

          break;
        }
      }

      StateHasChanged();
    }

    private void ChangeSearchItems(int columnIndex, string searchString)
    {
      searchValues[columnIndex] = searchString;

      SearchItems();
    }

    /// <summary>
    /// A snapshot of the current rows is kept so selections can be carried over to rows that still
    /// match, found through Equals on the item.
    /// </summary>
    private void SearchItems()
    {
      List<ItemSelection<TItem>> oldItems = new List<ItemSelection<TItem>>();
      oldItems.AddRange(searchedItems);

      searchedItems.Clear();

      foreach (TItem item in Items)
      {
        try
        {
          bool isFind = true;
          // Columns combine with AND: after the first failing column, SearchFunc is not called
          // again for that item. Example: search values {0:"ab", 1:""} call SearchFunc(item, 0,
          // "ab") and reach column 1 only if that returns true.
          foreach (KeyValuePair<int, string> columnValue in searchValues)
          {
            if (isFind) { isFind = SearchFunc(item, columnValue.Key, columnValue.Value); }
          }
          if (isFind)
          {
            ItemSelection<TItem> oldSelection = oldItems.Find(i => i.Item.Equals(item));
            bool selected = (oldSelection != null) ? oldSelection.Selected : false;
            searchedItems.Add(new ItemSelection<TItem>(item: item, selected: selected));
          }
        }
        catch
        {
        }
      }

      CheckSelection();
    }
  }

  public partial class NewTable<TItem>
  {
    /// <summary>
    /// Pairs an item with its checkbox state so that selection is kept separately from the caller's
    /// objects.
    /// </summary>
    private class ItemSelection<T>
    {
      public T Item { get; set; }
      public bool Selected { get; set; }

      public ItemSelection(T item, bool selected) { Item = item; Selected = selected; }
      public ItemSelection(T item) { Item = item; Selected = false; }
    }

    // ---- Controls

    [Inject]
    private ControlPanel controlPanel { get; set; }
    [Inject]
    private GuiTextManager guiTextmanager { get; set; }
  }
}
