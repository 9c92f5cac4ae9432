using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.DirectX.Direct3D;

namespace MdxWpfInteroperability {
    #region Class D3dHost

    /// <summary>
    /// Shows a Direct3D device's back buffer through a D3DImage painted on D3dRegion. The device is
    /// created when the control is loaded, with a back buffer as large in pixels as the region,
    /// recreated when the region's size changes or a device call fails, and released when the
    /// control is unloaded. A render thread draws between BeginDrawing and EndDrawing.
    /// </summary>
    public class D3dHost : UserControl, IDisposable {

        #region Constructor

        public D3dHost() {

            _d3dImage = new D3DImage();
            D3dRegion = new Rectangle() { Fill = new ImageBrush(_d3dImage) };
            Content = D3dRegion;

            D3dRegion.SizeChanged += OnD3dRegionSizeChanged;
            D3dRegion.MouseMove += (s, e) => RaiseD3dSurfaceMouseEvent(D3dSurfaceMouseMove, e);
            D3dRegion.MouseEnter += (s, e) => RaiseD3dSurfaceMouseEvent(D3dSurfaceMouseEnter, e);
            D3dRegion.MouseLeave += (s, e) => RaiseD3dSurfaceMouseEvent(D3dSurfaceMouseLeave, e);
            D3dRegion.MouseDown += (s, e) => RaiseD3dSurfaceMouseEvent(D3dSurfaceMouseDown, new D3dSurfaceMouseButtonEventArgs(GetD3dSurfacePosition(e)));
            D3dRegion.MouseUp += (s, e) => RaiseD3dSurfaceMouseEvent(D3dSurfaceMouseUp, new D3dSurfaceMouseButtonEventArgs(GetD3dSurfacePosition(e)));
            D3dRegion.MouseWheel += (s, e) => RaiseD3dSurfaceMouseEvent(D3dSurfaceMouseWheel, new D3dSurfaceMouseWheelEventArgs(GetD3dSurfacePosition(e), e));

            Loaded += OnLoaded;
            // Unloading ends the users' threads through Dispose, so that a closed window lets the
            // program exit.
            Unloaded += (s, e) => Dispose();
        }

        #endregion

        #region Device

        /// <summary>
        /// Creates the device. It is done here because before loading the region has no size and
        /// the control no window.
        /// </summary>
        protected virtual void OnLoaded(object sender, RoutedEventArgs e) {

            try {
                RecreateD3dDevice();
            } catch (Exception ex) {
                OnD3dDeviceFailure(ex);
            }
        }
        /// <summary>
        /// Releases the device and creates it anew. If that fails too, the host stays without a
        /// device until the control is loaded again. ex is null when
        /// the device is recreated for a new region size, which Direct3D treats like a lost device.
        /// Always called on the UI thread.
        /// </summary>
        protected virtual void OnD3dDeviceFailure(Exception ex) {

            try {
                RecreateD3dDevice();
            } catch {
                ReleaseD3dDevice();
            }
        }
        private void OnD3dRegionSizeChanged(object sender, SizeChangedEventArgs e) {

            if (null != D3dDevice) {
                OnD3dDeviceFailure(null);
            }
        }
        /// <summary>
        /// Waits for a frame in progress, since the device is not replaced during a frame.
        /// </summary>
        private void RecreateD3dDevice() {

            lock (_d3dDeviceLocker) {

                ReleaseD3dDevice();

                DpiScale dpi = VisualTreeHelper.GetDpi(this);
                int width = Math.Max(1, (int)Math.Round(D3dRegionActualWidth * dpi.DpiScaleX));
                int height = Math.Max(1, (int)Math.Round(D3dRegionActualHeight * dpi.DpiScaleY));
                HwndSource window = PresentationSource.FromVisual(this) as HwndSource;

                PresentParameters presentParameters = new PresentParameters() {
                    Windowed = true,
                    SwapEffect = SwapEffect.Discard,
                    BackBufferWidth = width,
                    BackBufferHeight = height,
                    EnableAutoDepthStencil = true,
                    AutoDepthStencilFormat = DepthFormat.D16
                };
                // The render thread is not the thread that creates the device, and WPF's own math
                // needs double precision kept.
                D3dDevice = new Device(0, DeviceType.Hardware, null == window ? IntPtr.Zero : window.Handle,
                    CreateFlags.SoftwareVertexProcessing | CreateFlags.MultiThreaded | CreateFlags.FpuPreserve, presentParameters);
                D3dSurfaceWidth = width;
                D3dSurfaceHeight = height;

                using (Surface backBuffer = D3dDevice.GetBackBuffer(0, 0, BackBufferType.Mono)) {
                    _d3dImage.Lock();
                    _d3dImage.SetBackBuffer(D3DResourceType.IDirect3DSurface9, backBuffer.UnmanagedComPointer);
                    _d3dImage.Unlock();
                }
            }
        }
        private void ReleaseD3dDevice() {

            lock (_d3dDeviceLocker) {

                _d3dImage.Lock();
                _d3dImage.SetBackBuffer(D3DResourceType.IDirect3DSurface9, IntPtr.Zero);
                _d3dImage.Unlock();

                if (null != D3dDevice) {
                    D3dDevice.Dispose();
                    D3dDevice = null;
                }
            }
        }

        #endregion

        #region Drawing

        /// <summary>
        /// Called by the render thread before a frame: from here to EndDrawing the device is not
        /// replaced. It must not throw, since the caller pairs it with EndDrawing in a finally
        /// block.
        /// </summary>
        protected void BeginDrawing() {

            Monitor.Enter(_d3dDeviceLocker);
        }
        /// <summary>
        /// Called by the render thread after a frame: the back buffer reaches the D3DImage on the
        /// UI thread. The wait for the UI thread is bounded, because Dispose joins the render
        /// thread from the UI thread.
        /// </summary>
        protected void EndDrawing() {

            try {
                // An invoke that has not run within the time is dropped.
                Dispatcher.Invoke(new Action(PresentBackBuffer), DispatcherPriority.Render, CancellationToken.None, TimeSpan.FromMilliseconds(500));
            } finally {
                Monitor.Exit(_d3dDeviceLocker);
            }
        }
        private void PresentBackBuffer() {

            if (!_d3dImage.IsFrontBufferAvailable || 0 == _d3dImage.PixelWidth) return;

            try {
                _d3dImage.Lock();
                try {
                    _d3dImage.AddDirtyRect(new Int32Rect(0, 0, _d3dImage.PixelWidth, _d3dImage.PixelHeight));
                } finally {
                    _d3dImage.Unlock();
                }
            } catch (Exception ex) {
                // Replacing the device waits for the render thread's frame, which waits for this
                // call, so the failure is handled after both.
                Dispatcher.BeginInvoke(new Action(() => OnD3dDeviceFailure(ex)));
            }
        }

        #endregion

        #region Mouse

        private Point GetD3dSurfacePosition(MouseEventArgs e) {

            Point position = e.GetPosition(D3dRegion);
            return new Point(position.X * D3dSurfaceWidth / D3dRegionActualWidth, position.Y * D3dSurfaceHeight / D3dRegionActualHeight);
        }
        private void RaiseD3dSurfaceMouseEvent(EventHandler<D3dSurfaceMouseEventArgs> handler, MouseEventArgs e) {

            RaiseD3dSurfaceMouseEvent(handler, new D3dSurfaceMouseEventArgs(GetD3dSurfacePosition(e)));
        }
        private void RaiseD3dSurfaceMouseEvent<T>(EventHandler<T> handler, T e) where T : D3dSurfaceMouseEventArgs {

            if (null != handler) {
                handler(this, e);
            }
        }

        public event EventHandler<D3dSurfaceMouseEventArgs> D3dSurfaceMouseMove;
        public event EventHandler<D3dSurfaceMouseEventArgs> D3dSurfaceMouseEnter;
        public event EventHandler<D3dSurfaceMouseEventArgs> D3dSurfaceMouseLeave;
        public event EventHandler<D3dSurfaceMouseButtonEventArgs> D3dSurfaceMouseDown;
        public event EventHandler<D3dSurfaceMouseButtonEventArgs> D3dSurfaceMouseUp;
        public event EventHandler<D3dSurfaceMouseWheelEventArgs> D3dSurfaceMouseWheel;

        #endregion

        #region Properties

        public Rectangle D3dRegion {
            get;
            private set;
        }
        public double D3dRegionActualWidth {
            get { return D3dRegion.ActualWidth; }
        }
        public double D3dRegionActualHeight {
            get { return D3dRegion.ActualHeight; }
        }
        public Device D3dDevice {
            get;
            private set;
        }
        /// <summary>
        /// The back buffer's size in pixels.
        /// </summary>
        public int D3dSurfaceWidth {
            get;
            private set;
        }
        public int D3dSurfaceHeight {
            get;
            private set;
        }

        private readonly D3DImage _d3dImage;
        private readonly Object _d3dDeviceLocker = new Object();

        #endregion

        #region Methods

        /// <summary>
        /// Releases the device. Loading the control again creates a new one.
        /// </summary>
        public virtual void Dispose() {

            ReleaseD3dDevice();
        }

        #endregion
    }

    #endregion
}
