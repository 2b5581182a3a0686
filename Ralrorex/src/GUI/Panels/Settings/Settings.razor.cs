/*
 * Builds the settings page as one container holding eight setting sections in a fixed order,
 * separated by whitespace markup. No attributes are passed to any section, so each section gets
 * its data by itself, as SettingScada does through injected services.
 */
using JBlazor;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System.Drawing.Imaging;
using Ralrorex.Core;
using Microsoft.AspNetCore.Hosting;
using static JBlazor.NotificationState;
using Ralrorex.GUI.Shared;
using System.Text.Json;
using Microsoft.AspNetCore.Identity;

namespace Ralrorex.GUI.Panels.Settings
{
    public class Settings : ComponentBase
    {
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "settings");

            // Sequence numbers rise by two for each section, leaving the odd ones for the
            // separators. A section inserted between two others needs numbers that keep every
            // value in this method unique and in order.
            builder.OpenComponent<SettingSystemInfo>(2);
            builder.CloseComponent();
            builder.AddMarkupContent(3, "\r\n ");

            builder.OpenComponent<SettingBasic>(4);
            builder.CloseComponent();
            builder.AddMarkupContent(5, "\r\n ");

            builder.OpenComponent<SettingLanguage>(6);
            builder.CloseComponent();
            builder.AddMarkupContent(7, " \r\n ");

            builder.OpenComponent<SettingLogging>(8);
            builder.CloseComponent();
            builder.AddMarkupContent(9, "\r\n ");

            builder.OpenComponent<SettingAdminModes>(10);
            builder.CloseComponent();
            builder.AddMarkupContent(11, "\r\n ");

            builder.OpenComponent<SettingDefaultPage>(12);
            builder.CloseComponent();
            builder.AddMarkupContent(13, "\r\n ");

            builder.OpenComponent<SettingFiles>(14);
            builder.CloseComponent();
            builder.AddMarkupContent(15, "\r\n ");

            builder.OpenComponent<SettingScada>(16);
            builder.CloseComponent();

            builder.CloseElement();
        }
    }
}
