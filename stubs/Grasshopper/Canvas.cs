// Stand-in for the host: the canvas types through which Grasshopper passes mouse events to a
// component's attributes. There is no drawn canvas here; the host creates these to pass a
// double-click on.
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;

namespace Grasshopper.GUI
{
    public class GH_CanvasMouseEvent
    {
    }
}

namespace Grasshopper.GUI.Canvas
{
    public enum GH_ObjectResponse { Ignore, Handled }

    public class GH_Canvas
    {
    }
}

namespace Grasshopper.Kernel.Attributes
{
    /// <summary>How a component answers the canvas.</summary>
    public class GH_ComponentAttributes
    {
        public GH_ComponentAttributes(GH_Component owner) { }

        /// <summary>A component without its own double-click action leaves it to the canvas.</summary>
        public virtual GH_ObjectResponse RespondToMouseDoubleClick(GH_Canvas sender, GH_CanvasMouseEvent e) =>
            GH_ObjectResponse.Ignore;
    }
}
