using Bunit;
using Ralrorex.Core;
using Ralrorex.GUI.Shared;
using Xunit;

namespace Ralrorex.Tests
{
    public class BodyContentTests : PanelContext
    {
        [Fact]
        public void ShowsThePanelOfTheDevicesRouteAndCascadesKiosk()
        {
            ControlPanel.AddButtonPanel(new PushButtonPanel("Hall", 5, ""));
            Device.Context.Route = Context.Routes.Calendar;
            IRenderedComponent<BodyContent> body = Render<BodyContent>(p => p.Add(b => b.Kiosk, true).AddCascadingValue("ClientDevice", Device));
            Assert.NotEmpty(body.FindAll("._new-calendar-panel"));

            Device.Context.Route = Context.Routes.Settings;
            body.WaitForAssertion(() => Assert.NotEmpty(body.FindAll(".settings")));
            Assert.Empty(body.FindAll("._new-calendar-panel"));

            Device.Context.Route = Context.Routes.Buttons;
            body.WaitForAssertion(() => Assert.NotEmpty(body.FindAll(".buttons-flex.kiosk")));
        }
    }
}
