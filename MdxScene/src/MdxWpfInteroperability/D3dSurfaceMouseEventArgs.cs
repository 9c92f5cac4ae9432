/*
 * Event data that D3dHost passes to its D3dSurfaceMouse events: the base class holds the pointer
 * position, which D3dHost has already scaled from region units to back-buffer pixels, and the two
 * subclasses derive from it. The button variant adds no data and only sets down and up events
 * apart; the wheel variant also keeps WPF's own wheel arguments.
 */
using System;
using System.Windows;
using System.Windows.Input;

namespace MdxWpfInteroperability {
    #region Class D3dSurfaceMouseEventArgs

    /// <summary>
    /// The mouse position is in pixels of the Direct3D surface, not in units of the region.
    /// </summary>
    public class D3dSurfaceMouseEventArgs : EventArgs {

        public D3dSurfaceMouseEventArgs(Point d3dSurfaceMousePosition) {

            D3dSurfaceMousePosition = d3dSurfaceMousePosition;
        }
        public Point D3dSurfaceMousePosition {
            get;
            private set;
        }
    }

    #endregion

    #region Class D3dSurfaceMouseButtonEventArgs

    public class D3dSurfaceMouseButtonEventArgs : D3dSurfaceMouseEventArgs {

        public D3dSurfaceMouseButtonEventArgs(Point d3dSurfaceMousePosition)
            : base(d3dSurfaceMousePosition) {
        }
    }

    #endregion

    #region Class D3dSurfaceMouseWheelEventArgs

    public class D3dSurfaceMouseWheelEventArgs : D3dSurfaceMouseEventArgs {

        public D3dSurfaceMouseWheelEventArgs(Point d3dSurfaceMousePosition, MouseWheelEventArgs mouseWheelEventArgs)
            : base(d3dSurfaceMousePosition) {

            // Handlers read the wheel delta from these arguments, but take the position from the
            // scaled base property.
            MouseWheelEventArgs = mouseWheelEventArgs;
        }
        public MouseWheelEventArgs MouseWheelEventArgs {
            get;
            private set;
        }
    }

    #endregion
}
