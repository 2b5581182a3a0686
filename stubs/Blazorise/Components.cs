// Stand-in for the Blazorise component library (not served here; the served package is
// paid-licence and must not be used). This file: layout, text, button, modal, tab, collapse,
// navigation bar and progress components, each one Bootstrap 4 element around its content.
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Blazorise
{
    public class Row : BaseComponent
    {
        protected override string ClassNames => "row";
    }

    public class Column : BaseComponent
    {
        [Parameter] public ColumnSize ColumnSize { get; set; }

        protected override string ClassNames => ColumnSize == ColumnSize.None ? "col" : "col-" + ColumnSize.ToString().Substring(2);
    }

    public class Text : BaseComponent
    {
        [Parameter] public TextColor Color { get; set; }
        [Parameter] public TextWeight Weight { get; set; }
        [Parameter] public TextAlignment Alignment { get; set; }

        protected override string Tag => "p";

        protected override string ClassNames => Join(Css("text-", Color), Weight == TextWeight.Bold ? "font-weight-bold" : null, Css("text-", Alignment));
    }

    public class Heading : BaseComponent
    {
        [Parameter] public HeadingSize Size { get; set; }
        [Parameter] public TextAlignment Alignment { get; set; }

        protected override string Tag => "h" + ((int)Size + 1);

        protected override string ClassNames => Css("text-", Alignment);
    }

    public class Divider : BaseComponent
    {
        protected override string Tag => "hr";
    }

    public class Image : BaseComponent
    {
        [Parameter] public string Source { get; set; }

        protected override string Tag => "img";

        protected override void BuildElement(RenderTreeBuilder builder)
        {
            builder.AddAttribute(10, "src", Source);
        }
    }

    /// <summary>Name is a FontAwesome class string or an IconName.</summary>
    public class Icon : BaseComponent
    {
        [Parameter] public object Name { get; set; }

        protected override string Tag => "i";

        protected override string ClassNames => ClassOf(Name);

        internal static string ClassOf(object name)
        {
            if (name is IconName iconName)
            {
                return iconName == IconName.Add ? "fas fa-plus" : "fas fa-expand";
            }
            string classes = name?.ToString();
            return classes != null && classes.StartsWith("fa-") ? "fas " + classes : classes;
        }
    }

    /// <summary>Shows Text as the browser's tooltip over its content.</summary>
    public class Tooltip : BaseComponent
    {
        [Parameter] public string Text { get; set; }
        [Parameter] public Placement Placement { get; set; }

        protected override string Tag => "span";

        protected override void BuildElement(RenderTreeBuilder builder)
        {
            builder.AddAttribute(10, "title", Text);
            builder.AddContent(11, ChildContent);
        }
    }

    public class Button : BaseComponent
    {
        [Parameter] public Color Color { get; set; }
        [Parameter] public bool Disabled { get; set; }
        [Parameter] public EventCallback Clicked { get; set; }

        protected override string Tag => "button";

        protected override string ClassNames => Join("btn", Css("btn-", Color));

        protected override void BuildElement(RenderTreeBuilder builder)
        {
            builder.AddAttribute(10, "type", "button");
            builder.AddAttribute(11, "disabled", Disabled);
            builder.AddAttribute(12, "onclick", On<MouseEventArgs>("onclick", e => Clicked.InvokeAsync()));
            builder.AddContent(13, ChildContent);
        }
    }

    public class CloseButton : Button
    {
        protected override string ClassNames => "close";

        protected override void BuildElement(RenderTreeBuilder builder)
        {
            base.BuildElement(builder);
            builder.AddMarkupContent(14, "&times;");
        }
    }

    public class Field : BaseComponent
    {
        [Parameter] public bool Horizontal { get; set; }

        protected override string ClassNames => Horizontal ? "form-group row" : "form-group";
    }

    public class FieldLabel : BaseComponent
    {
        protected override string Tag => "label";

        protected override string ClassNames => "col-form-label";
    }

    public class FieldBody : BaseComponent
    {
        protected override string ClassNames => "col";
    }

    public class Progress : BaseComponent
    {
        protected override string ClassNames => "progress";
    }

    public class ProgressBar : BaseComponent
    {
        [Parameter] public int? Value { get; set; }

        protected override string ClassNames => "progress-bar";

        protected override void BuildElement(RenderTreeBuilder builder)
        {
            builder.AddAttribute(10, "style", Style + ";width:" + (Value ?? 0) + "%");
            builder.AddContent(11, ChildContent);
        }
    }

    public class Accordion : BaseComponent
    {
        protected override string ClassNames => "accordion";
    }

    /// <summary>A card whose CollapseBody shows only while Visible.</summary>
    public class Collapse : BaseComponent
    {
        [Parameter] public bool Visible { get; set; }

        protected override string ClassNames => "card";

        protected override void BuildElement(RenderTreeBuilder builder)
        {
            builder.OpenComponent<CascadingValue<Collapse>>(10);
            builder.AddAttribute(11, "Value", this);
            builder.AddAttribute(12, "ChildContent", ChildContent);
            builder.CloseComponent();
        }
    }

    public class CollapseHeader : BaseComponent
    {
        protected override string ClassNames => "card-header";
    }

    public class CollapseBody : BaseComponent
    {
        [CascadingParameter] private Collapse Collapse { get; set; }

        private bool Visible => Collapse == null || Collapse.Visible;

        protected override string ClassNames => Visible ? "collapse show" : "collapse";

        protected override void BuildElement(RenderTreeBuilder builder)
        {
            if (Visible)
            {
                builder.OpenElement(10, "div");
                builder.AddAttribute(11, "class", "card-body");
                builder.AddContent(12, ChildContent);
                builder.CloseElement();
            }
        }
    }

    /// <summary>Renders its content only between Show() and Hide().</summary>
    public class Modal : BaseComponent
    {
        private bool visible;

        public void Show()
        {
            visible = true;
            _ = InvokeAsync(StateHasChanged);
        }

        public void Hide()
        {
            visible = false;
            _ = InvokeAsync(StateHasChanged);
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            if (visible)
            {
                base.BuildRenderTree(builder);
            }
        }
    }

    public class ModalBackdrop : BaseComponent
    {
        protected override string ClassNames => "modal-backdrop show";
    }

    public class ModalContent : BaseComponent
    {
        [Parameter] public bool IsCentered { get; set; }
        [Parameter] public ModalSize Size { get; set; }

        protected override string ClassNames => "modal show d-block";

        protected override void BuildElement(RenderTreeBuilder builder)
        {
            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", Join("modal-dialog", IsCentered ? "modal-dialog-centered" : null, Size == ModalSize.ExtraLarge ? "modal-xl" : null));
            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "modal-content");
            builder.AddContent(14, ChildContent);
            builder.CloseElement();
            builder.CloseElement();
        }
    }

    public class ModalHeader : BaseComponent
    {
        protected override string ClassNames => "modal-header";
    }

    public class ModalTitle : BaseComponent
    {
        protected override string Tag => "h5";

        protected override string ClassNames => "modal-title";
    }

    public class ModalBody : BaseComponent
    {
        protected override string ClassNames => "modal-body";
    }

    public class ModalFooter : BaseComponent
    {
        protected override string ClassNames => "modal-footer";
    }

    /// <summary>Tab headers (Items) and panels (Content); a click on a Tab selects its panel.</summary>
    public class Tabs : BaseComponent
    {
        [Parameter] public string SelectedTab { get; set; }
        [Parameter] public EventCallback<string> SelectedTabChanged { get; set; }
        [Parameter] public bool FullWidth { get; set; }
        [Parameter] public bool Justified { get; set; }
        [Parameter] public RenderFragment Items { get; set; }
        [Parameter] public RenderFragment Content { get; set; }

        internal string Selected { get; private set; }

        protected override void OnParametersSet()
        {
            Selected = SelectedTab;
        }

        internal async Task Select(string name)
        {
            Selected = name;
            await SelectedTabChanged.InvokeAsync(name);
            StateHasChanged();
        }

        protected override void BuildElement(RenderTreeBuilder builder)
        {
            builder.OpenComponent<CascadingValue<Tabs>>(10);
            builder.AddAttribute(11, "Value", this);
            builder.AddAttribute(12, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenElement(13, "ul");
                content.AddAttribute(14, "class", Join("nav nav-tabs", FullWidth ? "nav-fill" : null, Justified ? "nav-justified" : null));
                content.AddContent(15, Items);
                content.CloseElement();
                content.OpenElement(16, "div");
                content.AddAttribute(17, "class", "tab-content");
                content.AddContent(18, Content);
                content.CloseElement();
            }));
            builder.CloseComponent();
        }
    }

    public class Tab : BaseComponent
    {
        [CascadingParameter] private Tabs Tabs { get; set; }
        [Parameter] public string Name { get; set; }

        protected override string Tag => "li";

        protected override string ClassNames => "nav-item";

        protected override void BuildElement(RenderTreeBuilder builder)
        {
            builder.OpenElement(10, "a");
            builder.AddAttribute(11, "class", Tabs?.Selected == Name ? "nav-link active" : "nav-link");
            builder.AddAttribute(12, "role", "button");
            builder.AddAttribute(13, "onclick", EventCallback.Factory.Create(this, () => Tabs.Select(Name)));
            builder.AddContent(14, ChildContent);
            builder.CloseElement();
        }
    }

    public class TabPanel : BaseComponent
    {
        [CascadingParameter] private Tabs Tabs { get; set; }
        [Parameter] public string Name { get; set; }

        private bool Active => Tabs?.Selected == Name;

        protected override string ClassNames => Active ? "tab-pane active show" : "tab-pane";

        protected override void BuildElement(RenderTreeBuilder builder)
        {
            if (Active)
            {
                builder.AddContent(10, ChildContent);
            }
        }
    }

    public class Bar : BaseComponent
    {
        [Parameter] public Breakpoint Breakpoint { get; set; }
        [Parameter] public Breakpoint NavigationBreakpoint { get; set; }
        [Parameter] public ThemeContrast ThemeContrast { get; set; }
        [Parameter] public BarMode Mode { get; set; }
        [Parameter] public BarCollapseMode CollapseMode { get; set; }

        protected override string Tag => "nav";

        protected override string ClassNames => Join("navbar", Breakpoint == Breakpoint.None ? null : Breakpoint == Breakpoint.Desktop ? "navbar-expand-lg" : "navbar-expand-md",
            "navbar-" + ThemeContrast.ToString().ToLowerInvariant(), Mode == BarMode.VerticalInline ? "flex-column align-items-stretch" : null);
    }

    public class BarBrand : BaseComponent
    {
        protected override string ClassNames => "navbar-brand";
    }

    public class BarMenu : BaseComponent
    {
        protected override string ClassNames => "navbar-collapse";
    }

    public class BarStart : BaseComponent
    {
        protected override string ClassNames => "navbar-nav mr-auto";
    }

    public class BarEnd : BaseComponent
    {
        protected override string ClassNames => "navbar-nav";
    }

    public class BarItem : BaseComponent
    {
        protected override string ClassNames => "nav-item";
    }

    public class BarLink : BaseComponent
    {
        protected override string Tag => "a";

        protected override string ClassNames => "nav-link";
    }

    public class BarIcon : BaseComponent
    {
        [Parameter] public object IconName { get; set; }

        protected override string Tag => "i";

        protected override string ClassNames => Icon.ClassOf(IconName);
    }

    /// <summary>A dropdown whose toggle opens and closes its menu; choosing an item closes it.</summary>
    public class BarDropdown : BaseComponent
    {
        internal bool Open { get; private set; }

        internal Task Toggle()
        {
            Open = !Open;
            StateHasChanged();
            return Task.CompletedTask;
        }

        protected override string ClassNames => "nav-item dropdown";

        protected override void BuildElement(RenderTreeBuilder builder)
        {
            builder.OpenComponent<CascadingValue<BarDropdown>>(10);
            builder.AddAttribute(11, "Value", this);
            builder.AddAttribute(12, "ChildContent", ChildContent);
            builder.CloseComponent();
        }
    }

    public class BarDropdownToggle : BaseComponent
    {
        [CascadingParameter] internal BarDropdown Dropdown { get; set; }

        protected override string Tag => "a";

        protected override string ClassNames => "nav-link dropdown-toggle";

        protected override void BuildElement(RenderTreeBuilder builder)
        {
            builder.AddAttribute(10, "onclick", On<MouseEventArgs>("onclick", e => Dropdown.Toggle()));
            builder.AddContent(11, ChildContent);
        }
    }

    public class BarDropdownMenu : BaseComponent
    {
        [CascadingParameter] internal BarDropdown Dropdown { get; set; }

        protected override string ClassNames => Dropdown != null && Dropdown.Open ? "dropdown-menu show" : "dropdown-menu";
    }

    public class BarDropdownItem : BarDropdownToggle
    {
        protected override string ClassNames => "dropdown-item";
    }
}
