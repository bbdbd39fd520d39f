/*
 * Checks what the host discovers in the assembly: one assembly-info type with its name, id,
 * version and description, and six concrete components. All six share a category, have 24-pixel
 * icons and expose outputs. The About component is solved for its text outputs and then
 * double-clicked, while a timer reads and closes the dialog that opens.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Xunit;
using static Elytra.Tests.Host;

namespace Elytra.Tests
{
    public class PluginTests
    {
        /// <summary>
        /// The expected version is read from the assembly itself, so the tests hold for any build
        /// number.
        /// </summary>
        private static readonly string Version = typeof(ElytraInfo).Assembly.GetName().Version.ToString();

        [Fact]
        public void Host_finds_the_plugin_info_and_six_components()
        {
            // Abstract types are skipped because Activator cannot instantiate them.
            var types = typeof(ElytraInfo).Assembly.GetTypes().Where(t => !t.IsAbstract).ToList();
            // Single fails if there are zero or several info types.
            var info = (GH_AssemblyInfo)Activator.CreateInstance(types.Single(t => typeof(GH_AssemblyInfo).IsAssignableFrom(t)));
            Assert.Equal("Elytra", info.Name);
            Assert.Equal(new Guid("35cd5c95-5e9f-4a39-9649-b485e113e2e7"), info.Id);
            Assert.Equal(Version, info.AssemblyVersion);
            Assert.Contains("Tergite", info.Description);

            var components = types.Where(t => typeof(GH_Component).IsAssignableFrom(t))
                .Select(t => (GH_Component)Activator.CreateInstance(t)).ToList();
            // Nicknames are sorted so that the order in which types are found does not matter.
            Assert.Equal(new[] { "About", "EAlae", "ECalyx", "EChitin", "EIris", "ETergite" }, components.Select(c => c.NickName).OrderBy(n => n));
            // Every component needs its own GUID.
            Assert.Equal(6, components.Select(c => c.ComponentGuid).Distinct().Count());
            Assert.All(components, c =>
            {
                Assert.Equal("Elytra", c.Category);
                Assert.Equal(24, c.Icon_24x24.Width);
                Assert.NotEmpty(c.Params.Output);
            });
            // Only ECalyx is checked for secondary exposure.
            Assert.Equal(GH_Exposure.secondary, components.Single(c => c.NickName == "ECalyx").Exposure);
        }

        [Fact]
        public void About_outputs_info_version_and_website()
        {
            // No pairs are passed, since the component has no inputs.
            var c = Solve(new ElytraAboutComponent());
            Assert.Empty(c.Params.Input);
            Assert.Equal(Version, c.One<string>("V"));
            // The info text must end with the version line.
            Assert.EndsWith("Version: " + Version, c.One<string>("I"));
            Assert.Equal("https://norsania.example", c.One<string>("W"));
        }

        [Fact]
        public void About_double_click_opens_the_dialog()
        {
            var about = new ElytraAboutComponent();
            about.CreateAttributes();
            string title = null;
            var texts = new List<string>();
            // A modal dialog blocks RespondToMouseDoubleClick until it closes. The timer's ticks
            // are processed by that dialog's message loop, so it can find the form, record its
            // texts and close it.
            var timer = new Timer { Interval = 100 };
            timer.Tick += (s, e) =>
            {
                var form = Application.OpenForms.Cast<Form>().FirstOrDefault();
                // Ticks before the dialog appears do nothing.
                if (form == null) return;
                // Stopped before closing so that a later tick cannot act on another form.
                timer.Stop();
                title = form.Text;
                texts.AddRange(form.Controls.Cast<Control>().Select(c => c.Text));
                form.Close();
            };
            timer.Start();
            // A bare canvas and a default mouse event are enough to trigger the response.
            var response = about.Attributes.RespondToMouseDoubleClick(new GH_Canvas(), new GH_CanvasMouseEvent());
            Assert.Equal(GH_ObjectResponse.Handled, response);
            Assert.Equal("About Elytra", title);
            Assert.Contains("ELYTRA", texts);
            Assert.Contains("v" + Version, texts);
        }
    }
}
