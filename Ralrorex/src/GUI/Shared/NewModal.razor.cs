/*
 * Modal whose visibility and stacking order are set from outside through Show and Hide. These
 * methods queue a re-render via InvokeAsync, so they can be called off the renderer's context.
 */
using Microsoft.AspNetCore.Components;

namespace Ralrorex.GUI.Shared
{
    public partial class NewModal
    {
        public enum ModalSize
        {
            Small,
            Medium,
            Large
        }

        private bool show = false;
        [Parameter] public RenderFragment ChildContent { get; set; }
        [Parameter] public ModalSize Size { get; set; }
        [Parameter] public bool DynamicHeight { get; set; }
        private int zIndex = 0;

        public void Show() {
            // The parameterless overload resets any z-index left by an earlier Show(int).
            zIndex = 0;
            show = true;
            InvokeAsync(() => StateHasChanged());
        }
        public void Show(int zindex) {
            this.zIndex = zindex;
            show = true;
            InvokeAsync(() => StateHasChanged());
        }
        public void Hide() {
            show = false;
            InvokeAsync(() => StateHasChanged());
        }

        private string GetSizeClass() {
            if (Size == ModalSize.Medium) return "medium";
            if (Size == ModalSize.Large) return "large";
            // Small, like any other value, gets no extra class.
            return "";
        }
    }
}
