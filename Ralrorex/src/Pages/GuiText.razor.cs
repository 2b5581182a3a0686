/*
 * Renders a test page at /gui directly through the render tree. It shows a time input and a date
 * input, both seeded with the current time. It shows a number input bounded to 100–1000, with its
 * value echoed in a div below it. It also shows a searchable, orderable table of GUI text items.
 * The table takes its rows from the injected GuiTextManager on every render and calls
 * GetTableCellText and SearchFunc with a column index, so the labels list and both switches must
 * keep the same column order.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Ralrorex.Core;
using Ralrorex.GUI.Shared;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ralrorex.Pages
{
    [Route("/gui")]
    public class GuiText : ComponentBase
    {
        [Inject]
        GuiTextManager guiTextManager { get; set; }

        private string search = "";
        /// <summary>
        /// Column headings by index: 0 is the numeric ID and 1 to 4 are the four language texts,
        /// matching the cases in GetTableCellText and SearchFunc.
        /// </summary>
        private List<string> labels = new() { "ID", "čeština", "angličtina", "němčina", "polština" };
        private int number = 0;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Sequence numbers are fixed literals so the renderer can diff each frame position;
            // gaps are allowed, but a given call must keep the same number across renders.
            builder.OpenComponent<NewInputTime>(0);
            builder.AddAttribute(1, "Value", DateTime.Now.TimeOfDay);
            builder.CloseComponent();

            builder.OpenComponent<NewInputDate>(3);
            builder.AddAttribute(4, "Value", DateTime.Now.Date);
            builder.CloseComponent();

            builder.OpenComponent<NewInputNumber>(6);
            builder.AddAttribute(7, "Min", 100);
            builder.AddAttribute(8, "Max", 1000);
            builder.AddAttribute(9, "Value", number);
            // Binding done by hand: the callback stores the new value, and the EventCallback
            // re-renders this component so the div below shows it.
            builder.AddAttribute(10, "ValueChanged", EventCallback.Factory.Create<int>(this, value => number = value));
            builder.CloseComponent();

            builder.OpenElement(12, "div");
            builder.AddContent(13, number);
            builder.CloseElement();

            builder.OpenComponent<NewTable<GuiTextItem>>(15);
            builder.AddAttribute(16, "Items", guiTextManager.AllTextItems());
            builder.AddAttribute(17, "Labels", labels);
            builder.AddAttribute(18, "Style", "grid-template-columns: 3rem 5rem repeat(4, 1fr)");
            builder.AddAttribute(19, "GetItemCellLabel", new Func<GuiTextItem, int, string>(GetTableCellText));
            builder.AddAttribute(20, "SearchFunc", new Func<GuiTextItem, int, string, bool>(SearchFunc));
            builder.AddAttribute(21, "SearchLine", true);
            builder.AddAttribute(22, "SelectionColumn", true);
            builder.AddAttribute(23, "Ordering", true);
            builder.CloseComponent();
        }

        private void TestNumber(int value)
        {
            number = value;
        }

        private string GetTableCellText(GuiTextItem item, int index)
        {
            // An unknown index gives an empty cell rather than throwing.
            switch (index)
            {
                case 0:
                    return item.Id.ToString();
                case 1:
                    return item.CZ;
                case 2:
                    return item.EN;
                case 3:
                    return item.DE;
                case 4:
                    return item.PL;
                default:
                    return "";
            }
        }

        private bool SearchFunc(GuiTextItem item, int index, string text)
        {
            // Input that is only whitespace counts as empty, so every row matches.
            text = text.Trim();
            if (string.IsNullOrEmpty(text))
            {
                return true;
            }
            else
            {
                switch (index)
                {
                    case 0:
                        // Both sides are lowercased because string.Contains compares ordinally;
                        // for example "hello" in column 2 matches an EN text "Hello World". Ids
                        // are plain digits, so " 12 " matches ids 12 and 120.
                        return item.Id.ToString().Contains(text.ToLower());
                    case 1:
                        return item.CZ.ToLower().Contains(text.ToLower());
                    case 2:
                        return item.EN.ToLower().Contains(text.ToLower());
                    case 3:
                        return item.DE.ToLower().Contains(text.ToLower());
                    case 4:
                        return item.PL.ToLower().Contains(text.ToLower());
                    default:
                        return false;
                }
            }
        }
    }
}
