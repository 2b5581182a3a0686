// Stand-in for the Blazorise component library (not served here; the served package is
// paid-licence and must not be used). This file: the input components, each binding its value
// (Text, Value, SelectedValue, Checked) through the matching ...Changed callback, and FileEdit,
// which hands the upload on to the framework's InputFile.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;

namespace Blazorise
{
    public class TextEdit : BaseComponent
    {
        [Inject] private BlazoriseOptions Options { get; set; }
        [Parameter] public string Text { get; set; }
        [Parameter] public EventCallback<string> TextChanged { get; set; }
        [Parameter] public Expression<Func<string>> TextExpression { get; set; }
        [Parameter] public TextRole Role { get; set; }
        [Parameter] public string Placeholder { get; set; }
        [Parameter] public bool Disabled { get; set; }
        [Parameter] public int? MaxLength { get; set; }

        protected override string Tag => "input";

        protected override string ClassNames => "form-control";

        protected override void BuildElement(RenderTreeBuilder builder)
        {
            string eventName = Options.ChangeTextOnKeyPress ? "oninput" : "onchange";
            builder.AddAttribute(10, "type", Role == TextRole.Password ? "password" : "text");
            builder.AddAttribute(11, "value", Text);
            builder.AddAttribute(12, "placeholder", Placeholder);
            builder.AddAttribute(13, "disabled", Disabled);
            builder.AddAttribute(14, "maxlength", MaxLength);
            builder.AddAttribute(15, eventName, Bind<string>(eventName, value => Text = value, TextChanged));
        }
    }

    /// <summary>A number input; Min and Max become its limits when given.</summary>
    public class NumericEdit<TValue> : BaseComponent
    {
        private bool hasMin, hasMax;

        [Inject] private BlazoriseOptions Options { get; set; }
        [Parameter] public TValue Value { get; set; }
        [Parameter] public EventCallback<TValue> ValueChanged { get; set; }
        [Parameter] public Expression<Func<TValue>> ValueExpression { get; set; }
        [Parameter] public TValue Min { get; set; }
        [Parameter] public TValue Max { get; set; }
        [Parameter] public string Placeholder { get; set; }
        [Parameter] public bool Disabled { get; set; }

        protected override string Tag => "input";

        protected override string ClassNames => "form-control";

        public override Task SetParametersAsync(ParameterView parameters)
        {
            hasMin = parameters.TryGetValue(nameof(Min), out TValue _);
            hasMax = parameters.TryGetValue(nameof(Max), out TValue _);
            return base.SetParametersAsync(parameters);
        }

        protected override void BuildElement(RenderTreeBuilder builder)
        {
            string eventName = Options.ChangeTextOnKeyPress ? "oninput" : "onchange";
            builder.AddAttribute(10, "type", "number");
            builder.AddAttribute(11, "value", Invariant(Value));
            builder.AddAttribute(12, "min", hasMin ? Invariant(Min) : null);
            builder.AddAttribute(13, "max", hasMax ? Invariant(Max) : null);
            builder.AddAttribute(14, "placeholder", Placeholder);
            builder.AddAttribute(15, "disabled", Disabled);
            builder.AddAttribute(16, eventName, Bind<TValue>(eventName, value => Value = value, ValueChanged));
        }
    }

    /// <summary>A range input that passes its value on while it is dragged.</summary>
    public class Slider<TValue> : BaseComponent
    {
        [Parameter] public TValue Value { get; set; }
        [Parameter] public EventCallback<TValue> ValueChanged { get; set; }
        [Parameter] public TValue Min { get; set; }
        [Parameter] public TValue Max { get; set; }
        [Parameter] public TValue Step { get; set; }
        [Parameter] public bool Disabled { get; set; }

        protected override string Tag => "input";

        protected override string ClassNames => "custom-range";

        protected override void BuildElement(RenderTreeBuilder builder)
        {
            builder.AddAttribute(10, "type", "range");
            builder.AddAttribute(11, "value", Invariant(Value));
            builder.AddAttribute(12, "min", Invariant(Min));
            builder.AddAttribute(13, "max", Invariant(Max));
            builder.AddAttribute(14, "step", Invariant(Step));
            builder.AddAttribute(15, "disabled", Disabled);
            builder.AddAttribute(16, "oninput", Bind<TValue>("oninput", value => Value = value, ValueChanged));
        }
    }

    public class Select<TValue> : BaseComponent
    {
        [Parameter] public TValue SelectedValue { get; set; }
        [Parameter] public EventCallback<TValue> SelectedValueChanged { get; set; }
        [Parameter] public bool Disabled { get; set; }

        protected override string Tag => "select";

        protected override string ClassNames => "custom-select";

        protected override void BuildElement(RenderTreeBuilder builder)
        {
            builder.AddAttribute(10, "value", Invariant(SelectedValue));
            builder.AddAttribute(11, "disabled", Disabled);
            builder.AddAttribute(12, "onchange", Bind<TValue>("onchange", value => SelectedValue = value, SelectedValueChanged));
            builder.AddContent(13, ChildContent);
        }
    }

    public class SelectItem<TValue> : BaseComponent
    {
        [Parameter] public TValue Value { get; set; }

        protected override string Tag => "option";

        protected override void BuildElement(RenderTreeBuilder builder)
        {
            builder.AddAttribute(10, "value", Invariant(Value));
            builder.AddContent(11, ChildContent);
        }
    }

    /// <summary>A checkbox with its content as label; the caller's onchange goes on the checkbox (change does not bubble in Blazor).</summary>
    public class Check<TValue> : BaseComponent
    {
        private readonly string id = "check" + Guid.NewGuid().ToString("N");

        [Parameter] public TValue Checked { get; set; }
        [Parameter] public EventCallback<TValue> CheckedChanged { get; set; }
        [Parameter] public Expression<Func<TValue>> CheckedExpression { get; set; }
        [Parameter] public bool Disabled { get; set; }

        protected virtual string Kind => "form-check";

        protected override string ClassNames => Kind;

        protected override IEnumerable<KeyValuePair<string, object>> RootAttributes => Attributes?.Where(a => a.Key != "onchange");

        protected override void BuildElement(RenderTreeBuilder builder)
        {
            builder.OpenElement(10, "input");
            builder.AddAttribute(11, "type", "checkbox");
            builder.AddAttribute(12, "class", Kind + "-input");
            builder.AddAttribute(13, "id", id);
            builder.AddAttribute(14, "checked", Convert.ToBoolean(Checked));
            builder.AddAttribute(15, "disabled", Disabled);
            builder.AddAttribute(16, "onchange", Bind<TValue>("onchange", value => Checked = value, CheckedChanged));
            builder.CloseElement();
            builder.OpenElement(17, "label");
            builder.AddAttribute(18, "class", Kind + "-label");
            builder.AddAttribute(19, "for", id);
            builder.AddContent(20, ChildContent);
            builder.CloseElement();
        }
    }

    public class Switch<TValue> : Check<TValue>
    {
        protected override string Kind => "custom-control";

        protected override string ClassNames => "custom-control custom-switch";
    }

    public interface IFileEntry
    {
        string Name { get; }
        string Type { get; }
        long Size { get; }

        /// <summary>Reads the file from the browser into the stream, raising the FileEdit's Started and Progressed.</summary>
        Task WriteToStreamAsync(Stream stream);
    }

    public class FileStartedEventArgs : EventArgs
    {
        public FileStartedEventArgs(IFileEntry file)
        {
            File = file;
        }

        public IFileEntry File { get; }
    }

    public class FileChangedEventArgs : EventArgs
    {
        public FileChangedEventArgs(IFileEntry[] files)
        {
            Files = files;
        }

        public IFileEntry[] Files { get; }
    }

    public class FileProgressedEventArgs : EventArgs
    {
        public FileProgressedEventArgs(IFileEntry file, double percentage)
        {
            File = file;
            Percentage = percentage;
        }

        public IFileEntry File { get; }
        public double Percentage { get; }
    }

    /// <summary>
    /// A file input (the framework's InputFile, with the id ElementId) inside a wrapper, and a
    /// label showing Text. Choosing files raises Changed; each file is read when the caller
    /// calls its WriteToStreamAsync.
    /// </summary>
    public class FileEdit : BaseComponent
    {
        [Parameter] public string ElementId { get; set; } = "file" + Guid.NewGuid().ToString("N");
        [Parameter] public bool Multiple { get; set; }
        [Parameter] public string Filter { get; set; }
        [Parameter] public string Text { get; set; }
        [Parameter] public EventCallback<string> TextChanged { get; set; }
        [Parameter] public EventCallback<FileStartedEventArgs> Started { get; set; }
        [Parameter] public EventCallback<FileChangedEventArgs> Changed { get; set; }
        [Parameter] public EventCallback<FileProgressedEventArgs> Progressed { get; set; }

        protected override string ClassNames => "custom-file";

        protected override void BuildElement(RenderTreeBuilder builder)
        {
            Dictionary<string, object> inputAttributes = new Dictionary<string, object>
            {
                ["id"] = ElementId,
                ["class"] = "custom-file-input",
                ["accept"] = Filter,
                ["multiple"] = Multiple,
            };
            builder.OpenComponent<InputFile>(10);
            builder.AddAttribute(11, "AdditionalAttributes", inputAttributes);
            builder.AddAttribute(12, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, FilesChosen));
            builder.CloseComponent();
            builder.OpenElement(13, "label");
            builder.AddAttribute(14, "class", "custom-file-label");
            builder.AddAttribute(15, "for", ElementId);
            builder.AddContent(16, Text);
            builder.CloseElement();
        }

        private async Task FilesChosen(InputFileChangeEventArgs e)
        {
            IFileEntry[] files = e.GetMultipleFiles(int.MaxValue).Select(file => (IFileEntry)new FileEntry(this, file)).ToArray();
            Text = string.Join(", ", files.Select(file => file.Name));
            await TextChanged.InvokeAsync(Text);
            await Changed.InvokeAsync(new FileChangedEventArgs(files));
        }

        internal Task Raise<T>(EventCallback<T> callback, T args) => InvokeAsync(() => callback.InvokeAsync(args));

        private class FileEntry : IFileEntry
        {
            private readonly FileEdit owner;
            private readonly IBrowserFile file;

            public FileEntry(FileEdit owner, IBrowserFile file)
            {
                this.owner = owner;
                this.file = file;
            }

            public string Name => file.Name;
            public string Type => file.ContentType;
            public long Size => file.Size;

            public async Task WriteToStreamAsync(Stream stream)
            {
                await owner.Raise(owner.Started, new FileStartedEventArgs(this));
                using (Stream source = file.OpenReadStream(file.Size))
                {
                    byte[] buffer = new byte[81920];
                    long done = 0;
                    int read;
                    while ((read = await source.ReadAsync(buffer, 0, buffer.Length)) > 0)
                    {
                        await stream.WriteAsync(buffer, 0, read);
                        done += read;
                        await owner.Raise(owner.Progressed, new FileProgressedEventArgs(this, done * 100.0 / file.Size));
                    }
                }
            }
        }
    }
}
