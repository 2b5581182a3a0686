using Microsoft.JSInterop;
using System;
using System.Threading.Tasks;

namespace Ralrorex.Core
{
    /// <summary>
    /// Per circuit; site.js calls OnBrowserResize on this object (handed over by RegisterHelper)
    /// when the window is resized.
    /// </summary>
    public class BrowserResizeService
    {
        public event Func<Task> OnResize;

        [JSInvokable]
        public async Task OnBrowserResize()
        {
            Func<Task> handlers = OnResize;
            if (handlers == null)
                return;

            foreach (Func<Task> handler in handlers.GetInvocationList())
            {
                await handler();
            }
        }
    }
}
