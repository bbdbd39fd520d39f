/*
 * Defines a Grasshopper component with no inputs that outputs three text items: a description
 * block, the assembly version and a website address. `CreateAttributes` swaps in a custom
 * attributes class, so double-clicking the component on the canvas opens a fixed-layout dark
 * Windows Forms dialog. The solve and the dialog each read the version from the running assembly
 * when they run, so both follow the built assembly version. They share no other state.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Grasshopper.Kernel;

namespace Elytra
{
    public class ElytraAboutComponent : GH_Component
    {
        public ElytraAboutComponent() : base("About Elytra", "About",
            "Information about Elytra and the NorsaNia toolset.",
            "Elytra", "Info") { }

        /// <summary>
        /// Grasshopper uses this GUID to identify the component in saved definitions, so it must
        /// stay constant, or existing files will no longer find the component.
        /// </summary>
        public override Guid ComponentGuid => new Guid("E1F2A3B4-C5D6-7890-ABCD-EF1234567890");
        protected override System.Drawing.Bitmap Icon => Elytra.Properties.Resources.AboutIcon;

        /// <summary>
        /// Having no inputs means each solution calls SolveInstance once, with nothing to read.
        /// </summary>
        protected override void RegisterInputParams(GH_Component.GH_InputParamManager p) { }
        /// <summary>
        /// The order of registration fixes the output indices 0, 1 and 2 used by SetData in
        /// SolveInstance, so reordering these lines means renumbering those calls.
        /// </summary>
        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager p)
        {
            p.AddTextParameter("Info", "I", "Plugin information", GH_ParamAccess.item);
            p.AddTextParameter("Version", "V", "Plugin version", GH_ParamAccess.item);
            p.AddTextParameter("Website", "W", "NorsaNia website URL", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            string version = this.GetType().Assembly.GetName().Version.ToString();
            // The version is appended last, after the "Version: " prefix, so this text changes
            // with every build that bumps the assembly version.
            string info =
                "ELYTRA — Adaptive Façade Panel Systems\n" +
                "by Alex Morgan\n" +
                "NorsaNia builds computational design tools for architecture and engineering.\n" +
                "Part of the NorsaNia Toolset\n\n" +
                "Components:\n" +
                "  Calyx    — Triangular kinetic screen (Al Bahar style)\n" +
                "  Alae     — Hexagonal fan screen\n" +
                "  Iris     — Radial petal aperture screen\n" +
                "  Chitin   — Rotating louver lattice\n" +
                "  Tergite  — Hinged rectangular panels\n\n" +
                "All patterns support:\n" +
                "  • Solar radiation–driven openness\n" +
                "  • Full surface coverage when closed\n" +
                "  • Fabrication-ready geometry output\n\n" +
                "Also by NorsaNia:\n" +
                "  BSI      — Building Scheme Intelligence\n" +
                "  OccuCalc — Occupancy Calculator for Revit\n\n" +
                "Visit: https://norsania.example\n" +
                "Version: " + version;

            // Each output index is written exactly once per solve, matching the registration order
            // above.
            DA.SetData(0, info);
            DA.SetData(1, version);
            DA.SetData(2, "https://norsania.example");
        }

        /// <summary>
        /// Without this override the component keeps Grasshopper's default attributes, and
        /// double-clicking would not open the dialog.
        /// </summary>
        public override void CreateAttributes()
        {
            m_attributes = new ElytraAboutAttributes(this);
        }
    }

    public class ElytraAboutAttributes : Grasshopper.Kernel.Attributes.GH_ComponentAttributes
    {
        public ElytraAboutAttributes(ElytraAboutComponent owner) : base(owner) { }

        /// <summary>
        /// This handles any double-click on the component without checking the button or position,
        /// and returning Handled stops the canvas from processing the click further.
        /// </summary>
        public override Grasshopper.GUI.Canvas.GH_ObjectResponse RespondToMouseDoubleClick(
            Grasshopper.GUI.Canvas.GH_Canvas sender, Grasshopper.GUI.GH_CanvasMouseEvent e)
        {
            ShowAboutDialog();
            return Grasshopper.GUI.Canvas.GH_ObjectResponse.Handled;
        }

        private void ShowAboutDialog()
        {
            // This reads the version separately from SolveInstance; the attributes class is
            // declared in the same assembly, so both values match.
            string version = this.GetType().Assembly.GetName().Version.ToString();

            // The size is fixed and the maximize and minimize boxes are off because every child
            // control below uses absolute pixel positions.
            Form form = new Form()
            {
                Text = "About Elytra",
                Size = new Size(480, 420),
                FormBorderStyle = FormBorderStyle.FixedDialog,
                StartPosition = FormStartPosition.CenterScreen,
                MaximizeBox = false,
                MinimizeBox = false,
                BackColor = Color.FromArgb(32, 32, 32)
            };

            // Every label has AutoSize off and an explicit size; a left edge of 20 and a width of
            // 440 fit inside the 480-pixel-wide form.
            Label title = new Label()
            {
                Text = "ELYTRA",
                Font = new Font("Segoe UI", 24, FontStyle.Bold),
                ForeColor = Color.FromArgb(230, 190, 50),
                AutoSize = false,
                Size = new Size(440, 45),
                Location = new Point(20, 15),
                TextAlign = ContentAlignment.MiddleLeft
            };

            Label subtitle = new Label()
            {
                Text = "Adaptive Façade Panel Systems",
                Font = new Font("Segoe UI", 11, FontStyle.Regular),
                ForeColor = Color.FromArgb(200, 200, 200),
                AutoSize = false,
                Size = new Size(440, 22),
                Location = new Point(20, 58)
            };

            Label author = new Label()
            {
                Text = "by Alex Morgan",
                Font = new Font("Segoe UI", 10, FontStyle.Italic),
                ForeColor = Color.FromArgb(160, 160, 160),
                AutoSize = false,
                Size = new Size(440, 20),
                Location = new Point(20, 82)
            };

            // This label has no text, a height of 1 and a grey background, so it draws as a
            // horizontal rule under the author line.
            Label divider = new Label()
            {
                AutoSize = false,
                Size = new Size(440, 1),
                Location = new Point(20, 110),
                BackColor = Color.FromArgb(80, 80, 80)
            };

            // This block spans y = 120 to 250, ending just above the bottom divider at 255; adding
            // lines means growing this height and shifting everything below.
            Label components = new Label()
            {
                Text = "Components:\n\n" +
                    "  ◆  Calyx      Triangular kinetic screen\n" +
                    "  ◆  Alae        Hexagonal fan screen\n" +
                    "  ◆  Iris          Radial petal aperture\n" +
                    "  ◆  Chitin      Rotating louver lattice\n" +
                    "  ◆  Tergite    Hinged rectangular panels",
                Font = new Font("Segoe UI", 9.5f),
                ForeColor = Color.FromArgb(200, 200, 200),
                AutoSize = false,
                Size = new Size(440, 130),
                Location = new Point(20, 120)
            };

            Label dividerBottom = new Label()
            {
                AutoSize = false,
                Size = new Size(440, 1),
                Location = new Point(20, 255),
                BackColor = Color.FromArgb(80, 80, 80)
            };

            // This footer spans y = 265 to 330, which leaves a 10-pixel gap above the button at y
            // = 340.
            Label footer = new Label()
            {
                Text = "Part of the NorsaNia Toolset\n" +
                    "Intelligent tools for the built environment\n\n" +
                    "Also available:  BSI  •  OccuCalc",
                Font = new Font("Segoe UI", 9.5f),
                ForeColor = Color.FromArgb(180, 180, 180),
                AutoSize = false,
                Size = new Size(440, 65),
                Location = new Point(20, 265)
            };

            Button linkButton = new Button()
            {
                Text = "Visit norsania.example",
                Font = new Font("Segoe UI", 10),
                Size = new Size(200, 35),
                Location = new Point(20, 340),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(230, 190, 50),
                ForeColor = Color.FromArgb(32, 32, 32),
                Cursor = Cursors.Hand
            };
            // With a flat style, setting the border size to zero removes the outline, so only the
            // filled background shows.
            linkButton.FlatAppearance.BorderSize = 0;
            linkButton.Click += (s, ev) =>
            {
                // Any exception from launching the URL is discarded, so a failed launch leaves the
                // dialog open without a message.
                try { System.Diagnostics.Process.Start("https://norsania.example"); } catch { }
            };

            // With AutoSize on, the width follows the text; at x = 380 the label sits to the right
            // of the button, which ends at x = 220.
            Label versionLabel = new Label()
            {
                Text = "v" + version,
                Font = new Font("Segoe UI", 8.5f),
                ForeColor = Color.FromArgb(100, 100, 100),
                AutoSize = true,
                Location = new Point(380, 350)
            };

            form.Controls.AddRange(new Control[] { title, subtitle, author, divider, components, dividerBottom, footer, linkButton, versionLabel });
            // ShowDialog is modal, so the canvas stays blocked until the dialog is closed. A closed
            // modal form is not disposed on its own, so it is released here with its controls.
            form.ShowDialog();
            form.Dispose();
        }
    }
}
