/*
 * Renders the current local time as dd.MM.yyyy HH:mm:ss and redraws it every second. A
 * System.Timers.Timer is started in OnInitialized, and Dispose unsubscribes and disposes it.
 */
using JBlazor;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using System;
using System.Threading;

namespace Ralrorex.Components
{
    public class DateTimeComponent : ComponentBase, IDisposable
    {
        [CascadingParameter(Name = "ClientDevice")]
        public Core.ClientDevice ClientDevice { get; set; }

        private System.Timers.Timer timer;        

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.AddContent(0, DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss"));
        }

        protected override void OnInitialized()
        {
            timer = new System.Timers.Timer();
            timer.AutoReset = true;
            timer.Elapsed += Timer_Elapsed;
            timer.Interval = 1000;
            timer.Start();                       
        }

        private void Timer_Elapsed(object sender, EventArgs e)
        {
            // Elapsed fires on a thread-pool thread, so the re-render goes through InvokeAsync
            // onto the component's dispatcher.
            InvokeAsync(()=> {
                StateHasChanged();
            });
        }

        void IDisposable.Dispose()
        {
            timer.Elapsed -= Timer_Elapsed;            
            timer.Dispose();
        }
    }
}
