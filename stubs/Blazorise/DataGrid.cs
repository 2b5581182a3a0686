// Stand-in for the Blazorise component library (not served here; the served package is
// paid-licence and must not be used). This file: the DataGrid, a Bootstrap table of its Data in
// the columns declared inside it, with a filter row (text contains), sorting by a header click
// and a RowClicked callback.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Blazorise.DataGrid
{
    public enum DataGridFilterMethod { Contains }
    public enum DataGridSortMode { Multiple }

    public class FilterContext
    {
    }

    public class DataGridRowMouseEventArgs<TItem> : EventArgs
    {
        public DataGridRowMouseEventArgs(TItem item)
        {
            Item = item;
        }

        public TItem Item { get; }
    }

    /// <summary>
    /// A column shows the property named by Field (or DisplayTemplate) of each row; it renders
    /// nothing itself, its Class, Style and other attributes go on its header cell.
    /// </summary>
    public class DataGridColumn<TItem> : BaseComponent, IDisposable
    {
        [CascadingParameter] private DataGrid<TItem> Grid { get; set; }
        [Parameter] public string Field { get; set; }
        [Parameter] public string Caption { get; set; }
        [Parameter] public bool Sortable { get; set; } = true;
        [Parameter] public bool Filterable { get; set; } = true;
        [Parameter] public bool Editable { get; set; }
        [Parameter] public string Width { get; set; }
        [Parameter] public TextAlignment TextAlignment { get; set; }
        [Parameter] public TextAlignment HeaderTextAlignment { get; set; }
        [Parameter] public RenderFragment<FilterContext> FilterTemplate { get; set; }
        [Parameter] public RenderFragment<TItem> DisplayTemplate { get; set; }

        internal string FilterText { get; set; } = "";

        internal object ValueOf(TItem item) => typeof(TItem).GetProperty(Field)?.GetValue(item);

        protected override void OnInitialized()
        {
            Grid.AddColumn(this);
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
        }

        public void Dispose()
        {
            Grid.RemoveColumn(this);
        }
    }

    /// <summary>A column of a bool field, shown as a checkbox; a click on its cell does not count as a row click.</summary>
    public class DataGridCheckColumn<TItem> : DataGridColumn<TItem>
    {
    }

    public class DataGrid<TItem> : BaseComponent
    {
        private readonly List<DataGridColumn<TItem>> columns = new List<DataGridColumn<TItem>>();
        private List<TItem> shown = new List<TItem>();
        private bool reported;
        private DataGridColumn<TItem> sortColumn;
        private bool sortDescending;
        private TItem selected;

        [Parameter] public IEnumerable<TItem> Data { get; set; }
        [Parameter] public bool Filterable { get; set; }
        [Parameter] public DataGridFilterMethod FilterMethod { get; set; }
        [Parameter] public bool Sortable { get; set; }
        [Parameter] public DataGridSortMode SortMode { get; set; }
        [Parameter] public bool Editable { get; set; }
        [Parameter] public int PageSize { get; set; }
        [Parameter] public bool Striped { get; set; }
        [Parameter] public bool Hoverable { get; set; }
        [Parameter] public Func<TItem, bool> RowSelectable { get; set; }
        [Parameter] public EventCallback<DataGridRowMouseEventArgs<TItem>> RowClicked { get; set; }

        /// <summary>Receives the rows shown (after filtering) whenever they change.</summary>
        [Parameter] public Action<IEnumerable<TItem>> FilteredDataChanged { get; set; }

        protected override string Tag => "table";

        protected override string ClassNames => Join("table", Striped ? "table-striped" : null, Hoverable ? "table-hover" : null);

        internal void AddColumn(DataGridColumn<TItem> column)
        {
            columns.Add(column);
            StateHasChanged();
        }

        internal void RemoveColumn(DataGridColumn<TItem> column)
        {
            columns.Remove(column);
        }

        private List<TItem> Rows()
        {
            IEnumerable<TItem> rows = Data ?? Enumerable.Empty<TItem>();
            foreach (DataGridColumn<TItem> column in columns.Where(c => c.FilterText != ""))
            {
                rows = rows.Where(row => (Convert.ToString(column.ValueOf(row), CultureInfo.CurrentCulture) ?? "").Contains(column.FilterText, StringComparison.CurrentCultureIgnoreCase));
            }
            if (sortColumn != null)
            {
                rows = sortDescending ? rows.OrderByDescending(sortColumn.ValueOf) : rows.OrderBy(sortColumn.ValueOf);
            }
            return rows.ToList();
        }

        private void Sort(DataGridColumn<TItem> column)
        {
            sortDescending = sortColumn == column && !sortDescending;
            sortColumn = column;
        }

        private Task Click(TItem row)
        {
            if (RowSelectable == null || RowSelectable(row))
            {
                selected = row;
            }
            return RowClicked.InvokeAsync(new DataGridRowMouseEventArgs<TItem>(row));
        }

        protected override void BuildElement(RenderTreeBuilder builder)
        {
            List<TItem> rows = Rows();
            if (!reported || !rows.SequenceEqual(shown))
            {
                reported = true;
                shown = rows;
                FilteredDataChanged?.Invoke(rows);
            }

            builder.OpenComponent<CascadingValue<DataGrid<TItem>>>(10);
            builder.AddAttribute(11, "Value", this);
            builder.AddAttribute(12, "IsFixed", true);
            builder.AddAttribute(13, "ChildContent", ChildContent);
            builder.CloseComponent();

            builder.OpenElement(14, "thead");
            builder.OpenElement(15, "tr");
            foreach (DataGridColumn<TItem> column in columns)
            {
                builder.OpenElement(16, "th");
                builder.AddAttribute(17, "class", column.Class ?? Css("text-", column.HeaderTextAlignment));
                builder.AddAttribute(18, "style", column.Width == null ? column.Style : "width:" + column.Width + ";" + column.Style);
                builder.AddMultipleAttributes(19, column.Attributes);
                if (Sortable && column.Sortable)
                {
                    builder.AddAttribute(20, "onclick", EventCallback.Factory.Create(this, () => Sort(column)));
                }
                builder.AddContent(21, column.Caption);
                builder.AddContent(22, sortColumn == column ? (sortDescending ? " ▼" : " ▲") : null);
                builder.CloseElement();
            }
            builder.CloseElement();
            if (Filterable)
            {
                builder.OpenElement(23, "tr");
                foreach (DataGridColumn<TItem> column in columns)
                {
                    builder.OpenElement(24, "td");
                    builder.AddAttribute(25, "class", Css("text-", column.HeaderTextAlignment));
                    if (column.FilterTemplate != null)
                    {
                        builder.AddContent(26, column.FilterTemplate(new FilterContext()));
                    }
                    else if (column.Filterable && !(column is DataGridCheckColumn<TItem>))
                    {
                        builder.OpenElement(27, "input");
                        builder.AddAttribute(28, "class", "form-control");
                        builder.AddAttribute(29, "value", column.FilterText);
                        builder.AddAttribute(30, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => column.FilterText = (string)e.Value ?? ""));
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.OpenElement(31, "tbody");
            foreach (TItem row in rows)
            {
                builder.OpenElement(32, "tr");
                builder.AddAttribute(33, "class", selected != null && selected.Equals(row) ? "table-active" : null);
                builder.AddAttribute(34, "onclick", EventCallback.Factory.Create(this, () => Click(row)));
                foreach (DataGridColumn<TItem> column in columns)
                {
                    builder.OpenElement(35, "td");
                    builder.AddAttribute(36, "class", Css("text-", column.TextAlignment));
                    if (column is DataGridCheckColumn<TItem>)
                    {
                        builder.AddEventStopPropagationAttribute(37, "onclick", true);
                    }
                    if (column.DisplayTemplate != null)
                    {
                        builder.AddContent(38, column.DisplayTemplate(row));
                    }
                    else if (column is DataGridCheckColumn<TItem>)
                    {
                        builder.OpenElement(39, "input");
                        builder.AddAttribute(40, "type", "checkbox");
                        builder.AddAttribute(41, "disabled", true);
                        builder.AddAttribute(42, "checked", Convert.ToBoolean(column.ValueOf(row)));
                        builder.CloseElement();
                    }
                    else
                    {
                        builder.AddContent(43, column.ValueOf(row));
                    }
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.CloseElement();
        }
    }
}
