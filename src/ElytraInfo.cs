/*
 * Supplies the assembly-level metadata that Grasshopper reads for this plug-in: display name,
 * description text, a fixed identity Guid, author fields and a version taken from the compiled
 * assembly.
 */
using Grasshopper.Kernel;
using System;
using System.Reflection;
using System.Drawing;

namespace Elytra
{
    public class ElytraInfo : GH_AssemblyInfo
    {
        public override string Name => "Elytra";
        public override Bitmap Icon => null;
        public override string Description => "Elytra — Adaptive Façade Panel Systems by NorsaNia\n\n5 kinetic shading patterns driven by solar radiation:\n• Calyx — Triangular kinetic screen\n• Alae — Hexagonal fan screen\n• Iris — Radial petal aperture screen\n• Chitin — Rotating louver lattice\n• Tergite — Hinged rectangular panels\n\nAll patterns achieve full solar coverage when closed.\n\nPart of the NorsaNia toolset — intelligent tools for the built environment.\nVisit: https://norsania.example";
        /// <summary>
        /// The Guid is a literal, so the identity it reports stays the same from build to build.
        /// </summary>
        public override Guid Id => new Guid("35cd5c95-5e9f-4a39-9649-b485e113e2e7");
        public override string AuthorName => "Jordan Vale — NorsaNia";
        public override string AuthorContact => "https://norsania.example";
        /// <summary>
        /// Reads the version through reflection from the assembly's own metadata, so it follows
        /// whatever version the build stamps.
        /// </summary>
        public override string AssemblyVersion => GetType().Assembly.GetName().Version.ToString();
    }
}
