// Stand-in for the Blazorise component library (not served here; the served package is
// paid-licence and must not be used). This file: the base every component shares, the fluent
// spacing, the enums and the registration calls. Components render plain HTML with Bootstrap 4
// class names; only the types and members the project uses are here.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.DependencyInjection;

namespace Blazorise
{
    public enum Color { None, Primary, Secondary, Success, Danger, Warning }
    public enum TextColor { None, Success, Danger }
    public enum TextWeight { None, Bold }
    public enum TextAlignment { None, Center, Right }
    public enum HeadingSize { Is1, Is2, Is3, Is4 }
    public enum ColumnSize { None, Is4, Is6, Is8 }
    public enum Float { None, Left, Right }
    public enum ModalSize { None, ExtraLarge }
    public enum TextRole { Text, Password }
    public enum IconName { Add, Expand }
    public enum Placement { None, Left }
    public enum Breakpoint { None, Tablet, Desktop }
    public enum ThemeContrast { Light, Dark }
    public enum BarMode { Horizontal, VerticalInline }
    public enum BarCollapseMode { None, Small }

    /// <summary>
    /// A margin or padding chain such as Margin.Is4.FromLeft.Is2.FromBottom; ToString gives the
    /// Bootstrap classes ("ml-4 mb-2"; a size without a side gives "m-4").
    /// </summary>
    public interface IFluentSpacing
    {
        IFluentSpacing Is0 { get; }
        IFluentSpacing Is1 { get; }
        IFluentSpacing Is2 { get; }
        IFluentSpacing Is3 { get; }
        IFluentSpacing Is4 { get; }
        IFluentSpacing FromLeft { get; }
        IFluentSpacing FromRight { get; }
        IFluentSpacing FromTop { get; }
        IFluentSpacing FromBottom { get; }
    }

    internal class FluentSpacing : IFluentSpacing
    {
        private readonly string prefix;
        private readonly string done;
        private readonly string size;

        internal FluentSpacing(string prefix, string done, string size)
        {
            this.prefix = prefix;
            this.done = done;
            this.size = size;
        }

        public IFluentSpacing Is0 => Size("0");
        public IFluentSpacing Is1 => Size("1");
        public IFluentSpacing Is2 => Size("2");
        public IFluentSpacing Is3 => Size("3");
        public IFluentSpacing Is4 => Size("4");
        public IFluentSpacing FromLeft => Side("l");
        public IFluentSpacing FromRight => Side("r");
        public IFluentSpacing FromTop => Side("t");
        public IFluentSpacing FromBottom => Side("b");

        private IFluentSpacing Size(string newSize) => new FluentSpacing(prefix, ToString(), newSize);

        private IFluentSpacing Side(string side) => new FluentSpacing(prefix, BaseComponent.Join(done, prefix + side + "-" + size), null);

        public override string ToString() => BaseComponent.Join(done, size == null ? null : prefix + "-" + size);
    }

    public static class Margin
    {
        public static IFluentSpacing Is0 => new FluentSpacing("m", null, "0");
        public static IFluentSpacing Is1 => new FluentSpacing("m", null, "1");
        public static IFluentSpacing Is2 => new FluentSpacing("m", null, "2");
        public static IFluentSpacing Is3 => new FluentSpacing("m", null, "3");
        public static IFluentSpacing Is4 => new FluentSpacing("m", null, "4");
    }

    public static class Padding
    {
        public static IFluentSpacing Is1 => new FluentSpacing("p", null, "1");
        public static IFluentSpacing Is2 => new FluentSpacing("p", null, "2");
        public static IFluentSpacing Is3 => new FluentSpacing("p", null, "3");
        public static IFluentSpacing Is4 => new FluentSpacing("p", null, "4");
    }

    /// <summary>
    /// Every component renders one root element that carries Class, Style, the spacing and float
    /// classes and every attribute the caller passes without a matching parameter (onclick,
    /// onchange, style, ...).
    /// </summary>
    public abstract class BaseComponent : ComponentBase
    {
        [Parameter] public string Class { get; set; }
        [Parameter] public string Style { get; set; }
        [Parameter] public IFluentSpacing Margin { get; set; }
        [Parameter] public IFluentSpacing Padding { get; set; }
        [Parameter] public Float Float { get; set; }
        [Parameter] public RenderFragment ChildContent { get; set; }
        [Parameter(CaptureUnmatchedValues = true)] public Dictionary<string, object> Attributes { get; set; }

        protected virtual string Tag => "div";

        protected virtual string ClassNames => null;

        protected virtual IEnumerable<KeyValuePair<string, object>> RootAttributes => Attributes;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            string classes = Join(ClassNames, Class, Margin?.ToString(), Padding?.ToString(), Css("float-", Float));
            builder.OpenElement(0, Tag);
            builder.AddAttribute(1, "class", classes == "" ? null : classes);
            builder.AddAttribute(2, "style", Style);
            builder.AddMultipleAttributes(3, RootAttributes);
            BuildElement(builder);
            builder.CloseElement();
        }

        /// <summary>
        /// The component's own attributes (they override the caller's of the same name) and its
        /// content, from sequence 10 on.
        /// </summary>
        protected virtual void BuildElement(RenderTreeBuilder builder)
        {
            builder.AddContent(10, ChildContent);
        }

        /// <summary>
        /// A handler for an event the component listens to itself; the caller's handler for the
        /// same event, passed as an unmatched attribute, runs after it.
        /// </summary>
        protected EventCallback<T> On<T>(string eventName, Func<T, Task> handler)
        {
            object callers = null;
            Attributes?.TryGetValue(eventName, out callers);
            return EventCallback.Factory.Create<T>(this, async (T e) =>
            {
                await handler(e);
                if (callers is EventCallback<T> callback)
                {
                    await callback.InvokeAsync(e);
                }
            });
        }

        /// <summary>A handler that converts the element's value to T, keeps it with set and passes it on to changed.</summary>
        protected EventCallback<ChangeEventArgs> Bind<T>(string eventName, Action<T> set, EventCallback<T> changed)
        {
            return On<ChangeEventArgs>(eventName, async e =>
            {
                if (TryConvert(e.Value, out T value))
                {
                    set(value);
                    await changed.InvokeAsync(value);
                }
            });
        }

        internal static string Join(params string[] parts) => string.Join(" ", parts.Where(p => !string.IsNullOrEmpty(p)));

        /// <summary>The Bootstrap class for an enum value ("text-" + Center = "text-center"); none for the first member.</summary>
        internal static string Css(string prefix, Enum value) => Convert.ToInt32(value) == 0 ? null : prefix + value.ToString().ToLowerInvariant();

        internal static string Invariant(object value) => Convert.ToString(value, CultureInfo.InvariantCulture);

        internal static bool TryConvert<T>(object value, out T result)
        {
            try
            {
                result = (T)Convert.ChangeType(value, Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T), CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception ex) when (ex is FormatException || ex is InvalidCastException || ex is OverflowException)
            {
                result = default;
                return false;
            }
        }
    }

    public class BlazoriseOptions
    {
        /// <summary>Text and numeric inputs pass their value on at every key press, not only when they lose focus.</summary>
        public bool ChangeTextOnKeyPress { get; set; }
    }

    public static class BlazoriseServices
    {
        public static IServiceCollection AddBlazorise(this IServiceCollection services, Action<BlazoriseOptions> configure)
        {
            BlazoriseOptions options = new BlazoriseOptions();
            configure?.Invoke(options);
            return services.AddSingleton(options);
        }
    }
}

namespace Blazorise.Bootstrap
{
    /// <summary>The components render Bootstrap classes already; nothing is left to register.</summary>
    public static class BootstrapProviders
    {
        public static IServiceCollection AddBootstrapProviders(this IServiceCollection services) => services;

        public static IServiceProvider UseBootstrapProviders(this IServiceProvider serviceProvider) => serviceProvider;
    }

    public class Switch<TValue> : Blazorise.Switch<TValue>
    {
    }
}

namespace Blazorise.Icons.FontAwesome
{
    /// <summary>Icon names are FontAwesome classes already (see Icon); nothing is left to register.</summary>
    public static class Config
    {
        public static IServiceCollection AddFontAwesomeIcons(this IServiceCollection services) => services;

        public static IServiceProvider UseFontAwesomeIcons(IServiceProvider serviceProvider) => serviceProvider;
    }
}
