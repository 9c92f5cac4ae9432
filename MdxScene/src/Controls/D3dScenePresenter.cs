/*
 * Hosts a Direct3D scene in a WPF control and turns mouse drags and routed commands into camera
 * changes. Input handlers on the UI thread never touch the scene directly: each camera change is
 * queued as an action, and a dedicated render thread, woken through an event, runs the queued
 * actions and draws the frame while holding a scene lock. A second worker thread performs picking
 * under the same lock to track the shape under the pointer, and raises a bubbling routed event
 * back on the UI thread. Dragging with both left and right buttons draws a rubber-band adorner
 * whose rectangle is turned into a projection region for the camera when the buttons are released.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Threading;
using System.Windows.Threading;
using MdxWpfInteroperability;
using Microsoft.DirectX.Direct3D;
using MdxScene.Cameras;
using MdxScene.Shapes;

namespace MdxScene.Controls {
    #region Class D3dScenePresenter

    /// <summary>
    /// The threads started here run until Dispose stops them, so each instance must be disposed to
    /// end its render and pick loops.
    /// </summary>
    public class D3dScenePresenter : D3dHost {

        #region Constructor

        /// <summary>
        /// Wires the surface mouse events and installs the default button and modifier mapping for
        /// camera drags.
        /// </summary>
        public D3dScenePresenter() {

            InitActions();
        }
        /// <summary>
        /// Registers the dependency properties, the routed event and one class command binding per
        /// routed command, so any presenter answers these commands without per-instance bindings.
        /// </summary>
        static D3dScenePresenter() {

            // ----- D3dScene -----

            SceneProperty = DependencyProperty.Register("Scene", typeof(D3dScene), typeof(D3dScenePresenter), new UIPropertyMetadata(null, OnSceneChanged));


            // ----- Mouse over shape test -----

            IsMouseOverShapeTestEnabledProperty = DependencyProperty.Register("IsMouseOverShapeTestEnabled", typeof(bool), typeof(D3dScenePresenter), new UIPropertyMetadata(false, OnIsMouseOverShapeTestEnabledChanged));
            // Bubbling routing lets containers of the presenter handle shape changes without
            // subscribing to each instance.
            MouseOverShapeChangedEvent = EventManager.RegisterRoutedEvent("MouseOverShapeChanged", RoutingStrategy.Bubble, typeof(MouseOverShapeChangedRoutedEventHandler), typeof(D3dScenePresenter));


            // ----- Region indicator -----

            RegionIndicatorFillBrushProperty = DependencyProperty.Register("RegionIndicatorFillBrush", typeof(Brush), typeof(D3dScenePresenter), new UIPropertyMetadata(new SolidColorBrush(new Color() { A = 128, R = 0, G = 0, B = 0 }), OnRegionIndicatorFillBrushChanged));
            // Both defaults use alpha 128, so the fill and the dashed border are half transparent
            // over the rendered image.
            RegionIndicatorBorderPenProperty = DependencyProperty.Register("RegionIndicatorBorderPen", typeof(Pen), typeof(D3dScenePresenter), new UIPropertyMetadata(new Pen(new SolidColorBrush(new Color() { A = 128, R = 255, G = 255, B = 255 }), 2) { DashStyle = new DashStyle(new double[] { 5, 5 }, 0) }, OnRegionIndicatorBorderPenChanged));


            // ----- Commands -----

            CommandBinding adjustCameraViewCommandBinding = new CommandBinding(AdjustCameraViewCommand, ExecuteAdjustCameraViewCommand, CanExecuteAdjustCameraViewCommand);
            // Class bindings apply to every instance of this type and route to the static
            // handlers, which cast the sender back to the presenter.
            CommandManager.RegisterClassCommandBinding(typeof(D3dScenePresenter), adjustCameraViewCommandBinding);

            CommandBinding horizontalZoomCommandBinding = new CommandBinding(HorizontalZoomCommand, ExecuteHorizontalZoomCommand, CanExecuteHorizontalZoomCommand);
            CommandManager.RegisterClassCommandBinding(typeof(D3dScenePresenter), horizontalZoomCommandBinding);
            CommandBinding verticalZoomCommandBinding = new CommandBinding(VerticalZoomCommand, ExecuteVerticalZoomCommand, CanExecuteVerticalZoomCommand);
            CommandManager.RegisterClassCommandBinding(typeof(D3dScenePresenter), verticalZoomCommandBinding);
            CommandBinding uniformZoomCommandBinding = new CommandBinding(UniformZoomCommand, ExecuteUniformZoomCommand, CanExecuteUniformZoomCommand);
            CommandManager.RegisterClassCommandBinding(typeof(D3dScenePresenter), uniformZoomCommandBinding);

            CommandBinding horizontalMoveCommandBinding = new CommandBinding(HorizontalMoveCommand, ExecuteHorizontalMoveCommand, CanExecuteHorizontalMoveCommand);
            CommandManager.RegisterClassCommandBinding(typeof(D3dScenePresenter), horizontalMoveCommandBinding);
            CommandBinding verticalMoveCommandBinding = new CommandBinding(VerticalMoveCommand, ExecuteVerticalMoveCommand, CanExecuteVerticalMoveCommand);
            CommandManager.RegisterClassCommandBinding(typeof(D3dScenePresenter), verticalMoveCommandBinding);
            CommandBinding moveAtLookDirectionCommandBinding = new CommandBinding(MoveAtLookDirectionCommand, ExecuteMoveAtLookDirectionCommand, CanExecuteMoveAtLookDirectionCommand);
            CommandManager.RegisterClassCommandBinding(typeof(D3dScenePresenter), moveAtLookDirectionCommandBinding);

            CommandBinding rotateCameraAroundXAxisCommandBinding = new CommandBinding(RotateCameraAroundXAxisCommand, ExecuteRotateCameraAroundXAxisCommand, CanExecuteRotateCameraAroundXAxisCommand);
            CommandManager.RegisterClassCommandBinding(typeof(D3dScenePresenter), rotateCameraAroundXAxisCommandBinding);
            CommandBinding rotateCameraAroundYAxisCommandBinding = new CommandBinding(RotateCameraAroundYAxisCommand, ExecuteRotateCameraAroundYAxisCommand, CanExecuteRotateCameraAroundYAxisCommand);
            CommandManager.RegisterClassCommandBinding(typeof(D3dScenePresenter), rotateCameraAroundYAxisCommandBinding);
            CommandBinding rotateCameraAroundZAxisCommandBinding = new CommandBinding(RotateCameraAroundZAxisCommand, ExecuteRotateCameraAroundZAxisCommand, CanExecuteRotateCameraAroundZAxisCommand);
            CommandManager.RegisterClassCommandBinding(typeof(D3dScenePresenter), rotateCameraAroundZAxisCommandBinding);

            CommandBinding rotateTargetAroundXAxisCommandBinding = new CommandBinding(RotateTargetAroundXAxisCommand, ExecuteRotateTargetAroundXAxisCommand, CanExecuteRotateTargetAroundXAxisCommand);
            CommandManager.RegisterClassCommandBinding(typeof(D3dScenePresenter), rotateTargetAroundXAxisCommandBinding);
            CommandBinding rotateTargetAroundYAxisCommandBinding = new CommandBinding(RotateTargetAroundYAxisCommand, ExecuteRotateTargetAroundYAxisCommand, CanExecuteRotateTargetAroundYAxisCommand);
            CommandManager.RegisterClassCommandBinding(typeof(D3dScenePresenter), rotateTargetAroundYAxisCommandBinding);
            CommandBinding rotateTargetAroundZAxisCommandBinding = new CommandBinding(RotateTargetAroundZAxisCommand, ExecuteRotateTargetAroundZAxisCommand, CanExecuteRotateTargetAroundZAxisCommand);
            CommandManager.RegisterClassCommandBinding(typeof(D3dScenePresenter), rotateTargetAroundZAxisCommandBinding);
        }

        /// <summary>
        /// Draws the first frame and attaches the rubber-band adorner to the D3D region.
        /// </summary>
        protected override void OnLoaded(object sender, RoutedEventArgs e) {

            base.OnLoaded(sender, e);
            InvalidateScene();

            if (null != D3dRegion) {

                // With no adorner layer above the region, the adorner field stays null and
                // zoom-to-region never starts, since StartZoomToRegion returns early.
                AdornerLayer adornerLayer = AdornerLayer.GetAdornerLayer(D3dRegion);
                if (null != adornerLayer) {

                    // The adorner takes the current brush and pen here; later property changes
                    // reach it through the change callbacks.
                    _regionIndicatorAdorner = new RegionIndicatorAdorner(D3dRegion) { FillBrush = RegionIndicatorFillBrush, BorderPen = RegionIndicatorBorderPen };
                    adornerLayer.Add(_regionIndicatorAdorner);
                }
            }
        }
        /// <summary>
        /// After the base class handles a device failure, a loaded control asks for a new frame,
        /// which also happens when RenderScene posts a failed frame here.
        /// </summary>
        protected override void OnD3dDeviceFailure(Exception ex) {

            base.OnD3dDeviceFailure(ex);

            if (IsLoaded) {
                InvalidateScene();
            }
        }
        /// <summary>
        /// Must run before any surface mouse event is handled, because the move handler reads the
        /// mapping list this method fills.
        /// </summary>
        private void InitActions() {

            D3dSurfaceMouseMove += OnD3dSurfaceMouseMove;
            D3dSurfaceMouseEnter += OnD3dSurfaceMouseEnter;
            D3dSurfaceMouseLeave += OnD3dSurfaceMouseLeave;

            D3dSurfaceMouseDown += this.OnD3dSurfaceMouseDown;
            D3dSurfaceMouseUp += this.OnD3dSurfaceMouseUp;

            // The list is locked because it is public and read again on every mouse move.
            lock (MouseMoveOperations) {

                // An entry fits only if every one of its five button states and its modifier set
                // match exactly, so left+Shift pans, while left+Shift with Ctrl also held matches
                // no entry.
                MouseMoveOperations.Add(new MouseMoveOperation() { Operation = CameraOperation.XyMove, LeftButtonState = MouseButtonState.Pressed, Modifiers = ModifierKeys.Shift });
                MouseMoveOperations.Add(new MouseMoveOperation() { Operation = CameraOperation.TargetZRotate, LeftButtonState = MouseButtonState.Pressed, Modifiers = ModifierKeys.Alt });
                MouseMoveOperations.Add(new MouseMoveOperation() { Operation = CameraOperation.CameraZRotate, LeftButtonState = MouseButtonState.Pressed, Modifiers = ModifierKeys.Alt | ModifierKeys.Control });
                MouseMoveOperations.Add(new MouseMoveOperation() { Operation = CameraOperation.ZMove, RightButtonState = MouseButtonState.Pressed, Modifiers = ModifierKeys.Shift });
                MouseMoveOperations.Add(new MouseMoveOperation() { Operation = CameraOperation.TargetXyRotate, RightButtonState = MouseButtonState.Pressed, Modifiers = ModifierKeys.Alt });
                MouseMoveOperations.Add(new MouseMoveOperation() { Operation = CameraOperation.CameraXyRotate, RightButtonState = MouseButtonState.Pressed, Modifiers = ModifierKeys.Alt | ModifierKeys.Control });
                MouseMoveOperations.Add(new MouseMoveOperation() { Operation = CameraOperation.Zoom, MiddleButtonState = MouseButtonState.Pressed });
                MouseMoveOperations.Add(new MouseMoveOperation() { Operation = CameraOperation.UniformZoom, MiddleButtonState = MouseButtonState.Pressed, Modifiers = ModifierKeys.Shift });
                // Both buttons together start a region zoom; with Shift the rectangle keeps the
                // region's aspect ratio.
                MouseMoveOperations.Add(new MouseMoveOperation() { Operation = CameraOperation.ZoomToRegion, RightButtonState = MouseButtonState.Pressed, LeftButtonState = MouseButtonState.Pressed });
                MouseMoveOperations.Add(new MouseMoveOperation() { Operation = CameraOperation.UniformZoomToRegion, RightButtonState = MouseButtonState.Pressed, LeftButtonState = MouseButtonState.Pressed, Modifiers = ModifierKeys.Shift });
            }
        }

        /// <summary>
        /// Pressing or releasing a button can begin or end a region zoom, so both events re-check
        /// the button state.
        /// </summary>
        private void OnD3dSurfaceMouseDown(object sender, D3dSurfaceMouseButtonEventArgs e) {

            HandleZoomToRegion();
        }
        private void OnD3dSurfaceMouseUp(object sender, D3dSurfaceMouseButtonEventArgs e) {

            HandleZoomToRegion();
        }
        /// <summary>
        /// Storing the entry point makes the first move's delta start here instead of at an older
        /// position.
        /// </summary>
        private void OnD3dSurfaceMouseEnter(object sender, D3dSurfaceMouseEventArgs e) {

            _lastSurfaceMousePosition = e.D3dSurfaceMousePosition;

            if (_isMouseOverShapeTestEnabled) {
                InvalidateCurrentMouseOverShape();
            }
        }
        /// <summary>
        /// Runs each camera operation whose mapping fits the current buttons and keys, using the
        /// drag distance as a fraction of the surface size; with no operation active it asks the
        /// pick thread to update the hovered shape.
        /// </summary>
        private void OnD3dSurfaceMouseMove(object sender, D3dSurfaceMouseEventArgs e) {

            HandleZoomToRegion();

            IList<CameraOperation> operations;

            lock (MouseMoveOperations) {

                // Distinct keeps an operation from running twice when several entries map to it.
                operations = MouseMoveOperations.Where((o) => { return o.IsCurrentStateFitting(); }).Select((o) => { return o.Operation; }).Distinct().ToList();
            }

            if (operations.Any()) {

                Point pos = e.D3dSurfaceMousePosition;
                // Example: on an 800×600 surface, a move from (100,100) to (140,80) gives relative
                // deltas 0.05 and −0.0333.
                Vector movementVector = pos - _lastSurfaceMousePosition;
                float relativeDeltaX = (float)(movementVector.X / D3dSurfaceWidth);
                float relativeDeltaY = (float)(movementVector.Y / D3dSurfaceHeight);

                foreach (CameraOperation operation in operations) {
                    PerformOperation(operation, relativeDeltaX, relativeDeltaY);
                }

                // The rectangle grows by the drag converted from surface pixels to region units;
                // it may get negative width or height, which the adorner's OnRender normalizes.
                if (_isInZoomToRegionMode && null != _regionIndicatorAdorner) {

                    _regionIndicatorAdorner.RectangleWidth += movementVector.X * (D3dRegionActualWidth / D3dSurfaceWidth);
                    _regionIndicatorAdorner.RectangleHeight += movementVector.Y * (D3dRegionActualHeight / D3dSurfaceHeight);
                    _regionIndicatorAdorner.InvalidateVisual();
                }

            } else if (_isMouseOverShapeTestEnabled) {
                InvalidateCurrentMouseOverShape();
            }

            // The new position becomes the base for the next delta and for the half-surface tests
            // in AdjustZRotateDelta.
            _lastSurfaceMousePosition = e.D3dSurfaceMousePosition;
        }
        /// <summary>
        /// (−1,−1) fails the non-negative check in UpdateCurrentMouseOverShape, so the hovered
        /// shape becomes null once the pointer leaves.
        /// </summary>
        private void OnD3dSurfaceMouseLeave(object sender, D3dSurfaceMouseEventArgs e) {

            _lastSurfaceMousePosition = new Point(-1, -1);

            if (_isMouseOverShapeTestEnabled) {
                InvalidateCurrentMouseOverShape();
            }
        }
        /// <summary>
        /// Starts, updates or finishes a region zoom from the current button state: while a
        /// region-zoom mapping fits, the mode is entered or its aspect rule refreshed; once none
        /// fits, an active selection is applied.
        /// </summary>
        protected void HandleZoomToRegion() {

            CameraOperation zoomOp = CameraOperation.None;
            lock (MouseMoveOperations) {

                IList<CameraOperation> operations = MouseMoveOperations.Where((o) => { return (CameraOperation.ZoomToRegion == o.Operation || CameraOperation.UniformZoomToRegion == o.Operation) && o.IsCurrentStateFitting(); }).Select((o) => { return o.Operation; }).Distinct().ToList();
                if (operations.Any()) {

                    // Both region entries need left and right pressed and differ only in Shift, so
                    // at most one can fit and First picks it.
                    zoomOp = operations.First();
                }
            }

            if (CameraOperation.None == zoomOp) {

                if (_isInZoomToRegionMode) {

                    ApplyZoomToRegion();
                }

            } else {

                if (!_isInZoomToRegionMode) {

                    StartZoomToRegion();

                } else if (null != _regionIndicatorAdorner) {

                    // Pressing or releasing Shift mid-drag switches the aspect rule for the next
                    // draw.
                    _regionIndicatorAdorner.KeepAspectRatio = (CameraOperation.UniformZoomToRegion == zoomOp);
                }
            }
        }
        /// <summary>
        /// Anchors a zero-size rectangle at the last pointer position and shows the adorner.
        /// </summary>
        private void StartZoomToRegion() {

            if (null == _regionIndicatorAdorner) return;

            // Starting point
            _regionIndicatorAdorner.RectangleTop = _lastSurfaceMousePosition.Y * (D3dRegionActualHeight / D3dSurfaceHeight);
            // Surface pixels are scaled to region units; with an 800×600 surface shown in a
            // 400×300 region, a pointer at (200,100) anchors at (100,50).
            _regionIndicatorAdorner.RectangleLeft = _lastSurfaceMousePosition.X * (D3dRegionActualWidth / D3dSurfaceWidth);
            _regionIndicatorAdorner.RectangleWidth = 0;
            _regionIndicatorAdorner.RectangleHeight = 0;

            // Showing the indicator
            _regionIndicatorAdorner.Visibility = Visibility.Visible;
            _regionIndicatorAdorner.InvalidateVisual();

            // The flag is set only once the adorner is shown, so ApplyZoomToRegion runs only for a
            // started selection.
            _isInZoomToRegionMode = true;
        }
        /// <summary>
        /// Converts the rectangle last drawn by the adorner into projection coordinates from −1 to
        /// 1, queues the camera zoom and hides the adorner.
        /// </summary>
        private void ApplyZoomToRegion() {

            if (null == _regionIndicatorAdorner) return;

            // These sizes are the ones computed by the adorner's last OnRender; a rectangle with
            // zero width or height just hides the adorner without zooming.
            if (0 < Math.Abs(_regionIndicatorAdorner.ActualRectangleHeight) && 0 < Math.Abs(_regionIndicatorAdorner.ActualRectangleWidth)) {

                // Getting projection region
                float selectedRegionLeft = (float)(_regionIndicatorAdorner.ActualRectangleLeft / (D3dRegionActualWidth / 2) - 1);
                // X maps from 0..width to −1..1 and Y from 0..height to 1..−1; in a 400×300
                // region, left 100 and top 75 give −0.5 and 0.5.
                float selectedRegionTop = (float)(1 - _regionIndicatorAdorner.ActualRectangleTop / (D3dRegionActualHeight / 2));
                // OnRender sets Width and Height to the absolute rectangle size; with width 200
                // and height 150 this yields right 0.5 and bottom −0.5.
                float selectedRegionRight = (float)(selectedRegionLeft + _regionIndicatorAdorner.Width / (D3dRegionActualWidth / 2));
                float selectedRegionBottom = (float)(selectedRegionTop - _regionIndicatorAdorner.Height / (D3dRegionActualHeight / 2));

                // The values are captured now and used later on the render thread, where the
                // camera is changed under the scene lock.
                PerformSceneAction(() => {
                    CurrentScene.Camera.ZoomToProjectionRegion(selectedRegionLeft, selectedRegionTop, selectedRegionRight, selectedRegionBottom, false);
                });
            }

            // Hiding the indicator
            _regionIndicatorAdorner.Visibility = Visibility.Hidden;
            _regionIndicatorAdorner.InvalidateVisual();

            // Clearing the mode lets the next two-button press start a fresh selection.
            _isInZoomToRegionMode = false;
        }
        /// <summary>
        /// Turns one drag step into a queued camera action; the deltas are captured by each lambda,
        /// so later mouse moves do not change an already queued step.
        /// </summary>
        private void PerformOperation(CameraOperation operation, float relativeDeltaX, float relativeDeltaY) {

            switch (operation) {

                case CameraOperation.Zoom:
                    PerformSceneAction(() => {
                        PerformZoom(relativeDeltaX, relativeDeltaY);
                    });
                    break;
                case CameraOperation.UniformZoom:
                    PerformSceneAction(() => {
                        PerformUniformZoom(relativeDeltaX, relativeDeltaY);
                    });
                    break;

                case CameraOperation.XyMove:
                    PerformSceneAction(() => {
                        PerformXyMove(relativeDeltaX, relativeDeltaY);
                    });
                    break;
                case CameraOperation.ZMove:
                    PerformSceneAction(() => {
                        PerformZMove(relativeDeltaX, relativeDeltaY);
                    });
                    break;

                case CameraOperation.TargetXyRotate:
                    PerformSceneAction(() => {
                        PerformTargetXyRotate(relativeDeltaX, relativeDeltaY);
                    });
                    break;
                case CameraOperation.TargetZRotate:
                    // The Z-rotate deltas are reshaped before capture, using the pointer position
                    // still held from the previous move.
                    AdjustZRotateDelta(ref relativeDeltaX, ref relativeDeltaY);
                    PerformSceneAction(() => {
                        PerformTargetZRotate(relativeDeltaX, relativeDeltaY);
                    });
                    break;

                case CameraOperation.CameraXyRotate:
                    PerformSceneAction(() => {
                        PerformCameraXyRotate(relativeDeltaX, relativeDeltaY);
                    });
                    break;
                case CameraOperation.CameraZRotate:
                    AdjustZRotateDelta(ref relativeDeltaX, ref relativeDeltaY);
                    PerformSceneAction(() => {
                        PerformCameraZRotate(relativeDeltaX, relativeDeltaY);
                    });
                    break;

                case CameraOperation.ZoomToRegion:
                case CameraOperation.UniformZoomToRegion:
                    // Region zoom is driven by button state rather than by deltas, so this just
                    // re-runs the state check.
                    HandleZoomToRegion();
                    break;
            }
        }

        /// <summary>
        /// Queues the action and wakes the render thread; several calls before the thread wakes are
        /// run together in one frame.
        /// </summary>
        public void PerformSceneAction(Action a) {

            AddPendingAction(a);
            InvalidateScene();
        }
        /// <summary>
        /// A null action is ignored; others run on the render thread in the order they were added.
        /// </summary>
        public void AddPendingAction(Action a) {

            if (null == a) return;

            lock (_pendingActions) {

                _pendingActions.Add(a);
            }
        }
        /// <summary>
        /// Deltas are doubled and X is negated; dragging 0.05 right and 0.05 down calls
        /// RelativeXyMove(−0.1, 0.1).
        /// </summary>
        protected void PerformXyMove(float relativeDeltaX, float relativeDeltaY) {

            CurrentScene.Camera.RelativeXyMove(-relativeDeltaX * 2, relativeDeltaY * 2);
        }
        /// <summary>
        /// Uses whichever axis moved more; vertical motion is negated, so dx 0.01 with dy −0.05
        /// moves by 0.05.
        /// </summary>
        protected void PerformZMove(float relativeDeltaX, float relativeDeltaY) {

            float relativeDelta = (Math.Abs(relativeDeltaX) > Math.Abs(relativeDeltaY)) ? relativeDeltaX : -relativeDeltaY;
            CurrentScene.Camera.RelativeZMove(relativeDelta);
        }
        /// <summary>
        /// Horizontal factor is 1 − dx and vertical 1 + dy; dx 0.05 with dy 0.0333 gives Zoom(0.95,
        /// 1.0333).
        /// </summary>
        protected void PerformZoom(float relativeDeltaX, float relativeDeltaY) {

            CurrentScene.Camera.Zoom(1 - relativeDeltaX, 1 + relativeDeltaY);
        }
        /// <summary>
        /// The dominant axis, with Y negated, drives both factors equally: d 0.05 becomes
        /// Zoom(0.95, 0.95).
        /// </summary>
        protected void PerformUniformZoom(float relativeDeltaX, float relativeDeltaY) {

            float relativeDeltaXY = (Math.Abs(relativeDeltaX) > Math.Abs(relativeDeltaY)) ? relativeDeltaX : -relativeDeltaY;
            PerformZoom(relativeDeltaXY, -relativeDeltaXY);
        }
        /// <summary>
        /// The two deltas, already signed by AdjustZRotateDelta, are summed into one angle for a
        /// rotation centred on the camera position.
        /// </summary>
        protected void PerformTargetZRotate(float relativeDeltaX, float relativeDeltaY) {

            float relativeDelta = relativeDeltaX + relativeDeltaY;
            CurrentScene.Camera.RelativeRotateZ(relativeDelta, CameraTransformationCenterPosition.CameraPosition, CameraRotationDirection.Clockwise);
        }
        /// <summary>
        /// Rotates about the camera position at one eighth of the drag, so the view turns more
        /// slowly than in CameraXyRotate.
        /// </summary>
        protected void PerformTargetXyRotate(float relativeDeltaX, float relativeDeltaY) {

            CurrentScene.Camera.RelativeRotateX(relativeDeltaY / 8, CameraTransformationCenterPosition.CameraPosition, CameraRotationDirection.CounterClockwise);
            CurrentScene.Camera.RelativeRotateY(relativeDeltaX / 8, CameraTransformationCenterPosition.CameraPosition, CameraRotationDirection.CounterClockwise);
        }
        /// <summary>
        /// Same summed angle as the target variant, but centred on the target position.
        /// </summary>
        protected void PerformCameraZRotate(float relativeDeltaX, float relativeDeltaY) {

            float relativeDelta = relativeDeltaX + relativeDeltaY;
            CurrentScene.Camera.RelativeRotateZ(relativeDelta, CameraTransformationCenterPosition.TargetPosition, CameraRotationDirection.Clockwise);
        }
        /// <summary>
        /// Vertical drag turns about X and horizontal drag about Y, centred on the target and at
        /// full drag size.
        /// </summary>
        protected void PerformCameraXyRotate(float relativeDeltaX, float relativeDeltaY) {

            CurrentScene.Camera.RelativeRotateX(relativeDeltaY, CameraTransformationCenterPosition.TargetPosition, CameraRotationDirection.CounterClockwise);
            CurrentScene.Camera.RelativeRotateY(relativeDeltaX, CameraTransformationCenterPosition.TargetPosition, CameraRotationDirection.CounterClockwise);
        }

        /// <summary>
        /// Divides each delta by 4 and flips its sign by pointer half, so circling the centre keeps
        /// one direction: on 800×600 at (600,100), dx 0.08 and dy 0.04 give 0.02 and 0.01; at
        /// (200,500) they give −0.02 and −0.01.
        /// </summary>
        private void AdjustZRotateDelta(ref float relativeDeltaX, ref float relativeDeltaY) {

            relativeDeltaX = relativeDeltaX / (D3dSurfaceHeight / 2 > _lastSurfaceMousePosition.Y ? 4 : -4);
            relativeDeltaY = relativeDeltaY / (D3dSurfaceWidth / 2 < _lastSurfaceMousePosition.X ? 4 : -4);
        }

        /// <summary>
        /// Starts the render thread on first use and signals it; nothing happens while no scene is
        /// set.
        /// </summary>
        public void InvalidateScene() {

            if (null == CurrentScene) return;

            // The lock serialises thread start between callers; StartRenderSceneThread rechecks
            // the field inside it.
            if (null == _renderSceneThread) {
                lock (_renderSceneEvent) {
                    StartRenderSceneThread();
                }
            }

            // An AutoResetEvent keeps only one pending signal, so a burst of invalidations yields
            // a single extra frame.
            _renderSceneEvent.Set();
        }
        /// <summary>
        /// Holds the scene lock so that rendering and picking wait until EndSceneUpdate; both calls
        /// must come from the same thread, as Monitor requires.
        /// </summary>
        public void BeginSceneUpdate() {
            Monitor.Enter(_sceneUpdateLocker);
        }
        /// <summary>
        /// Releases the lock taken by BeginSceneUpdate and asks for a frame that shows the changes.
        /// </summary>
        public void EndSceneUpdate() {
            Monitor.Exit(_sceneUpdateLocker);
            InvalidateScene();
        }
        /// <summary>
        /// Runs on the render thread: takes all queued actions, then applies them and draws the
        /// scene between BeginDrawing and EndDrawing while holding the scene lock.
        /// </summary>
        protected void RenderScene() {

            if (null == CurrentScene) return;

            // Actions are moved to a local list and the queue is cleared, so the UI can keep
            // queueing while this batch runs.
            List<Action> currentPendingActions = new List<Action>();

            lock (_pendingActions) {

                currentPendingActions.AddRange(_pendingActions);
                _pendingActions.Clear();
            }

            bool isSceneLocked = false;
            try {

                // BeginDrawing comes before the scene lock is taken, and EndDrawing comes after it
                // is released in the finally block. Both are released only when the lock was
                // taken, which is only after BeginDrawing returned.
                BeginDrawing();
                Monitor.Enter(_sceneUpdateLocker, ref isSceneLocked);
                // Queued camera changes run before Render, so the frame shows them.
                currentPendingActions.ForEach((a) => { a.Invoke(); });
                CurrentScene.Render(D3dDevice);

                // Camera changes move shapes under a still pointer, so the hovered shape is
                // re-checked after each frame.
                if (_isMouseOverShapeTestEnabled) {
                    InvalidateCurrentMouseOverShape();
                }

            } catch (Exception ex) {
                // A failed frame reaches the device failure handling on the UI thread, as a
                // failed present does.
                Dispatcher.BeginInvoke(new Action(() => OnD3dDeviceFailure(ex)));
            } finally {

                // EndDrawing runs only when both BeginDrawing and the lock succeeded.
                if (isSceneLocked) {
                    Monitor.Exit(_sceneUpdateLocker);
                    EndDrawing();
                }
            }
        }
        /// <summary>
        /// Creates the render loop once; the loop sleeps on the event and renders each time it is
        /// signalled until the continue flag is cleared.
        /// </summary>
        private void StartRenderSceneThread() {

            if (null == _renderSceneThread) {

                _continueRenderSceneThread = true;
                _renderSceneThread = new Thread(() => {
                    while (_continueRenderSceneThread) {
                        // The flag is rechecked after waking because StopRenderSceneThread signals
                        // the event only to end the loop.
                        _renderSceneEvent.WaitOne();
                        if (_continueRenderSceneThread) {
                            RenderScene();
                        }
                    }
                });
                _renderSceneThread.Start();
            }
        }
        /// <summary>
        /// Clears the flag, wakes the loop so it can see it, and waits for any frame in progress to
        /// finish before dropping the thread.
        /// </summary>
        private void StopRenderSceneThread() {

            if (null != _renderSceneThread) {

                _continueRenderSceneThread = false;
                _renderSceneEvent.Set();
                _renderSceneThread.Join();
                _renderSceneThread = null;
            }
        }
        /// <summary>
        /// Runs on the pick thread: picks at the last pointer position under the scene lock, so
        /// picking never overlaps rendering or a BeginSceneUpdate block.
        /// </summary>
        protected void UpdateCurrentMouseOverShape() {

            if (null == CurrentScene) return;

            Monitor.Enter(_sceneUpdateLocker);

            try {

                // A negative coordinate, as set on mouse leave, means no pointer, and the hovered
                // shape becomes null.
                D3dShape mouseOverShape = (0 <= _lastSurfaceMousePosition.X && 0 <= _lastSurfaceMousePosition.Y) ? Pick(_lastSurfaceMousePosition.X, _lastSurfaceMousePosition.Y) : null;
                CurrentMouseOverShape = mouseOverShape;

            } catch { } finally {
                Monitor.Exit(_sceneUpdateLocker);
            }
        }
        /// <summary>
        /// Same loop shape as the render thread, driven by the pick event.
        /// </summary>
        private void StartPickThread() {

            if (null == _pickThread) {

                _continuePickThread = true;
                _pickThread = new Thread(() => {
                    while (_continuePickThread) {
                        _pickEvent.WaitOne();
                        if (_continuePickThread) {
                            UpdateCurrentMouseOverShape();
                        }
                    }
                });
                _pickThread.Start();
            }
        }
        /// <summary>
        /// Mirrors StopRenderSceneThread for the pick loop.
        /// </summary>
        private void StopPickThread() {

            if (null != _pickThread) {

                _continuePickThread = false;
                _pickEvent.Set();
                _pickThread.Join();
                _pickThread = null;
            }
        }
        /// <summary>
        /// Returns null while no scene is set; otherwise the scene's pick at the given surface
        /// coordinates, converted to float.
        /// </summary>
        public D3dShape Pick(double surfaceX, double surfaceY) {

            return (null == CurrentScene) ? null : CurrentScene.Pick(D3dDevice, (float)surfaceX, (float)surfaceY);
        }
        /// <summary>
        /// Starts the pick thread on first use and signals it; repeated signals before it wakes
        /// collapse into one pick.
        /// </summary>
        public void InvalidateCurrentMouseOverShape() {

            if (null == CurrentScene) return;

            if (null == _pickThread) {
                lock (_pickEvent) {
                    StartPickThread();
                }
            }

            _pickEvent.Set();
        }

        /// <summary>
        /// Shared between the UI thread, which adds, and the render thread, which drains; every
        /// access locks the list itself.
        /// </summary>
        protected List<Action> _pendingActions = new List<Action>();
        /// <summary>
        /// Guards the scene for rendering, picking and BeginSceneUpdate/EndSceneUpdate blocks.
        /// </summary>
        private readonly Object _sceneUpdateLocker = new Object();

        /// <summary>
        /// Auto-reset, so each wake-up consumes the signal and the loop sleeps again after one
        /// frame.
        /// </summary>
        private AutoResetEvent _renderSceneEvent = new AutoResetEvent(false);
        private Thread _renderSceneThread;
        private bool _continueRenderSceneThread;

        /// <summary>
        /// Pick-thread counterpart of the render event.
        /// </summary>
        private AutoResetEvent _pickEvent = new AutoResetEvent(false);
        private Thread _pickThread;
        private bool _continuePickThread;

        #endregion

        #region Properties

        public static readonly DependencyProperty SceneProperty;
        public D3dScene Scene {
            get { return (D3dScene)GetValue(SceneProperty); }
            set { SetValue(SceneProperty, value); }
        }
        /// <summary>
        /// Copies Scene into CurrentScene, which the worker threads read, since dependency
        /// properties can only be read on the control's own thread.
        /// </summary>
        private static void OnSceneChanged(DependencyObject o, DependencyPropertyChangedEventArgs arg) {

            D3dScenePresenter c = o as D3dScenePresenter;
            if (null == c) return;

            c.CurrentScene = c.Scene;

            // Before loading, OnLoaded triggers the first render.
            if (c.IsLoaded) {
                c.InvalidateScene();
            }
        }

        /// <summary>
        /// Plain property copy of Scene, readable from the render and pick threads.
        /// </summary>
        protected D3dScene CurrentScene { get; private set; }

        private List<MouseMoveOperation> _mouseMoveOperations;
        /// <summary>
        /// Created on first access; callers may add or remove mappings, locking the list as this
        /// class does.
        /// </summary>
        public List<MouseMoveOperation> MouseMoveOperations {
            get { return _mouseMoveOperations ?? (_mouseMoveOperations = new List<MouseMoveOperation>()); }
        }

        public static readonly DependencyProperty IsMouseOverShapeTestEnabledProperty;
        /// <summary>
        /// Mirror of the dependency property, kept in a plain field so the render thread can read
        /// it.
        /// </summary>
        private bool _isMouseOverShapeTestEnabled;
        public bool IsMouseOverShapeTestEnabled {
            get { return (bool)GetValue(IsMouseOverShapeTestEnabledProperty); }
            set { SetValue(IsMouseOverShapeTestEnabledProperty, value); }
        }
        private static void OnIsMouseOverShapeTestEnabledChanged(DependencyObject o, DependencyPropertyChangedEventArgs arg) {

            D3dScenePresenter c = o as D3dScenePresenter;
            if (null == c) return;

            // Keeps the field in step with every change of the property.
            c._isMouseOverShapeTestEnabled = c.IsMouseOverShapeTestEnabled;
        }

        private D3dShape _currentMouseOverShape = null;
        /// <summary>
        /// Set from the pick thread; a change is stored at once and the routed event is raised
        /// later through the dispatcher on the UI thread.
        /// </summary>
        public D3dShape CurrentMouseOverShape {

            get { return _currentMouseOverShape; }
            protected set {

                if (value != _currentMouseOverShape) {

                    // Both shapes are captured now, so each posted event tells of the change that
                    // raised it, whatever the field holds when the posted call runs.
                    D3dShape oldValue = _currentMouseOverShape;
                    _currentMouseOverShape = value;
                    // Normal priority queues the event behind already pending UI work, so handlers
                    // may see it after the field has moved on.
                    Dispatcher.BeginInvoke(DispatcherPriority.Normal, new ThreadStart(() => {

                        MouseOverShapeChangedRoutedEventArgs arg = new MouseOverShapeChangedRoutedEventArgs(MouseOverShapeChangedEvent) { OldShape = oldValue, NewShape = value };
                        base.RaiseEvent(arg);
                    }));
                }
            }
        }

        public static readonly DependencyProperty RegionIndicatorFillBrushProperty;
        public Brush RegionIndicatorFillBrush {
            get { return (Brush)GetValue(RegionIndicatorFillBrushProperty); }
            set { SetValue(RegionIndicatorFillBrushProperty, value); }
        }
        /// <summary>
        /// Pushes the new brush to the adorner if it exists; before OnLoaded the adorner takes the
        /// value when created.
        /// </summary>
        private static void OnRegionIndicatorFillBrushChanged(DependencyObject o, DependencyPropertyChangedEventArgs arg) {

            D3dScenePresenter c = o as D3dScenePresenter;
            if (null == c) return;

            if (null != c._regionIndicatorAdorner) {
                c._regionIndicatorAdorner.FillBrush = c.RegionIndicatorFillBrush;
            }
        }
        public static readonly DependencyProperty RegionIndicatorBorderPenProperty;
        public Pen RegionIndicatorBorderPen {
            get { return (Pen)GetValue(RegionIndicatorBorderPenProperty); }
            set { SetValue(RegionIndicatorBorderPenProperty, value); }
        }
        private static void OnRegionIndicatorBorderPenChanged(DependencyObject o, DependencyPropertyChangedEventArgs arg) {

            D3dScenePresenter c = o as D3dScenePresenter;
            if(null == c) return;

            if(null != c._regionIndicatorAdorner) {
                c._regionIndicatorAdorner.BorderPen = c.RegionIndicatorBorderPen;
            }
        }
        /// <summary>
        /// Null until OnLoaded finds an adorner layer; every zoom-to-region path checks for null.
        /// </summary>
        protected RegionIndicatorAdorner _regionIndicatorAdorner;
        /// <summary>
        /// Last pointer position in surface pixels, or (−1,−1) while the pointer is outside the
        /// surface.
        /// </summary>
        protected Point _lastSurfaceMousePosition = new Point(0, 0);
        /// <summary>
        /// True from StartZoomToRegion until ApplyZoomToRegion.
        /// </summary>
        protected bool _isInZoomToRegionMode;

        #endregion

        #region Commands

        /// <summary>
        /// None is the default of a new mapping and marks no region zoom in HandleZoomToRegion.
        /// </summary>
        public enum CameraOperation {

            None,
            Zoom,
            UniformZoom,
            XyMove,
            ZMove,
            TargetXyRotate,
            TargetZRotate,
            CameraXyRotate,
            CameraZRotate,
            ZoomToRegion,
            UniformZoomToRegion
        }
        private static RoutedCommand _adjustCameraViewCommand;
        /// <summary>
        /// Created on first access and shared by all instances; the static constructor reads it to
        /// build the class binding.
        /// </summary>
        public static RoutedCommand AdjustCameraViewCommand {
            get { return _adjustCameraViewCommand ?? (_adjustCameraViewCommand = new RoutedCommand("AdjustCameraView", typeof(D3dScenePresenter))); }
        }
        /// <summary>
        /// Any presenter may run the command; other senders leave CanExecute false.
        /// </summary>
        protected static void CanExecuteAdjustCameraViewCommand(object sender, CanExecuteRoutedEventArgs e) {

            D3dScenePresenter c = sender as D3dScenePresenter;
            if (null == c) return;
            e.CanExecute = true;
        }
        /// <summary>
        /// Only a presenter sender runs the command; others are ignored.
        /// </summary>
        protected static void ExecuteAdjustCameraViewCommand(object sender, ExecutedRoutedEventArgs e) {

            D3dScenePresenter c = sender as D3dScenePresenter;
            if (null == c) return;
            c.AdjustCameraView();
        }
        /// <summary>
        /// Fits the camera to the scene on the render thread; the null check covers a scene cleared
        /// before the action runs.
        /// </summary>
        protected void AdjustCameraView() {

            PerformSceneAction(() => {
                if (null != CurrentScene) {
                    CurrentScene.AdjustCameraView(true);
                }
            });
        }
        private static RoutedCommand _horizontalZoomCommand;
        public static RoutedCommand HorizontalZoomCommand {
            get { return _horizontalZoomCommand ?? (_horizontalZoomCommand = new RoutedCommand("HorizontalZoom", typeof(D3dScenePresenter))); }
        }
        protected static void CanExecuteHorizontalZoomCommand(object sender, CanExecuteRoutedEventArgs e) {

            D3dScenePresenter c = sender as D3dScenePresenter;
            if (null == c) return;
            e.CanExecute = true;
        }
        protected static void ExecuteHorizontalZoomCommand(object sender, ExecutedRoutedEventArgs e) {

            D3dScenePresenter c = sender as D3dScenePresenter;
            if (null == c) return;

            float scalingFactor;
            // The parameter is parsed as text using the current culture. Without a parameter, or
            // with one that is no number, the factor stays 1.
            if (!float.TryParse(Convert.ToString(e.Parameter), out scalingFactor)) scalingFactor = 1;

            c.HorizontalZoom(scalingFactor);
        }
        /// <summary>
        /// Scales only the horizontal factor; 1 leaves the camera unchanged.
        /// </summary>
        protected void HorizontalZoom(float scalingFactor) {

            PerformSceneAction(() => {
                if (null != CurrentScene) {
                    CurrentScene.Camera.Zoom(scalingFactor, 1);
                }
            });
        }
        private static RoutedCommand _verticalZoomCommand;
        public static RoutedCommand VerticalZoomCommand {
            get { return _verticalZoomCommand ?? (_verticalZoomCommand = new RoutedCommand("VerticalZoom", typeof(D3dScenePresenter))); }
        }
        protected static void CanExecuteVerticalZoomCommand(object sender, CanExecuteRoutedEventArgs e) {

            D3dScenePresenter c = sender as D3dScenePresenter;
            if (null == c) return;
            e.CanExecute = true;
        }
        /// <summary>
        /// Parses the parameter like the horizontal zoom, defaulting to 1.
        /// </summary>
        protected static void ExecuteVerticalZoomCommand(object sender, ExecutedRoutedEventArgs e) {

            D3dScenePresenter c = sender as D3dScenePresenter;
            if (null == c) return;

            float scalingFactor;
            if (!float.TryParse(Convert.ToString(e.Parameter), out scalingFactor)) scalingFactor = 1;

            c.VerticalZoom(scalingFactor);
        }
        /// <summary>
        /// Scales only the vertical factor.
        /// </summary>
        protected void VerticalZoom(float scalingFactor) {

            PerformSceneAction(() => {
                if (null != CurrentScene) {
                    CurrentScene.Camera.Zoom(1, scalingFactor);
                }
            });
        }
        private static RoutedCommand _uniformZoomCommand;
        public static RoutedCommand UniformZoomCommand {
            get { return _uniformZoomCommand ?? (_uniformZoomCommand = new RoutedCommand("UniformZoom", typeof(D3dScenePresenter))); }
        }
        protected static void CanExecuteUniformZoomCommand(object sender, CanExecuteRoutedEventArgs e) {

            D3dScenePresenter c = sender as D3dScenePresenter;
            if (null == c) return;
            e.CanExecute = true;
        }
        protected static void ExecuteUniformZoomCommand(object sender, ExecutedRoutedEventArgs e) {

            D3dScenePresenter c = sender as D3dScenePresenter;
            if (null == c) return;

            float scalingFactor;
            if (!float.TryParse(Convert.ToString(e.Parameter), out scalingFactor)) scalingFactor = 1;

            c.UniformZoom(scalingFactor);
        }
        /// <summary>
        /// Applies one factor to both axes, so the aspect stays the same.
        /// </summary>
        protected void UniformZoom(float scalingFactor) {

            PerformSceneAction(() => {
                if (null != CurrentScene) {
                    CurrentScene.Camera.Zoom(scalingFactor, scalingFactor);
                }
            });
        }
        private static RoutedCommand _horizontalMoveCommand;
        public static RoutedCommand HorizontalMoveCommand {
            get { return _horizontalMoveCommand ?? (_horizontalMoveCommand = new RoutedCommand("HorizontalMove", typeof(D3dScenePresenter))); }
        }
        protected static void CanExecuteHorizontalMoveCommand(object sender, CanExecuteRoutedEventArgs e) {

            D3dScenePresenter c = sender as D3dScenePresenter;
            if (null == c) return;
            e.CanExecute = true;
        }
        /// <summary>
        /// A missing or non-numeric parameter makes TryParse yield 0, so the camera does not move.
        /// </summary>
        protected static void ExecuteHorizontalMoveCommand(object sender, ExecutedRoutedEventArgs e) {

            D3dScenePresenter c = sender as D3dScenePresenter;
            if (null == c) return;

            float relativeDelta = 0;
            float.TryParse(Convert.ToString(e.Parameter), out relativeDelta);

            c.HorizontalMove(relativeDelta);
        }
        /// <summary>
        /// Moves the camera sideways by the given relative amount.
        /// </summary>
        protected void HorizontalMove(float relativeDelta) {

            PerformSceneAction(() => {
                if (null != CurrentScene) {
                    CurrentScene.Camera.RelativeXyMove(relativeDelta, 0);
                }
            });
        }
        private static RoutedCommand _verticalMoveCommand;
        public static RoutedCommand VerticalMoveCommand {
            get { return _verticalMoveCommand ?? (_verticalMoveCommand = new RoutedCommand("VerticalMove", typeof(D3dScenePresenter))); }
        }
        protected static void CanExecuteVerticalMoveCommand(object sender, CanExecuteRoutedEventArgs e) {

            D3dScenePresenter c = sender as D3dScenePresenter;
            if (null == c) return;
            e.CanExecute = true;
        }
        protected static void ExecuteVerticalMoveCommand(object sender, ExecutedRoutedEventArgs e) {

            D3dScenePresenter c = sender as D3dScenePresenter;
            if (null == c) return;

            float relativeDelta = 0;
            float.TryParse(Convert.ToString(e.Parameter), out relativeDelta);

            c.VerticalMove(relativeDelta);
        }
        /// <summary>
        /// Moves the camera vertically by the given relative amount.
        /// </summary>
        protected void VerticalMove(float relativeDelta) {

            PerformSceneAction(() => {
                if (null != CurrentScene) {
                    CurrentScene.Camera.RelativeXyMove(0, relativeDelta);
                }
            });
        }
        private static RoutedCommand _moveAtLookDirectionCommand;
        public static RoutedCommand MoveAtLookDirectionCommand {
            get { return _moveAtLookDirectionCommand ?? (_moveAtLookDirectionCommand = new RoutedCommand("MoveAtLookDirection", typeof(D3dScenePresenter))); }
        }
        protected static void CanExecuteMoveAtLookDirectionCommand(object sender, CanExecuteRoutedEventArgs e) {

            D3dScenePresenter c = sender as D3dScenePresenter;
            if (null == c) return;
            e.CanExecute = true;
        }
        protected static void ExecuteMoveAtLookDirectionCommand(object sender, ExecutedRoutedEventArgs e) {

            D3dScenePresenter c = sender as D3dScenePresenter;
            if (null == c) return;

            float relativeDelta = 0;
            float.TryParse(Convert.ToString(e.Parameter), out relativeDelta);

            c.MoveAtLookDirection(relativeDelta);
        }
        /// <summary>
        /// Moves along the look direction by the given amount.
        /// </summary>
        protected void MoveAtLookDirection(float relativeDelta) {

            PerformSceneAction(() => {
                if (null != CurrentScene) {
                    CurrentScene.Camera.RelativeZMove(relativeDelta);
                }
            });
        }
        private static RoutedCommand _rotateCameraAroundXAxisCommand;
        public static RoutedCommand RotateCameraAroundXAxisCommand {
            get { return _rotateCameraAroundXAxisCommand ?? (_rotateCameraAroundXAxisCommand = new RoutedCommand("RotateCameraAroundXAxis", typeof(D3dScenePresenter))); }
        }
        protected static void CanExecuteRotateCameraAroundXAxisCommand(object sender, CanExecuteRoutedEventArgs e) {

            D3dScenePresenter c = sender as D3dScenePresenter;
            if (null == c) return;
            e.CanExecute = true;
        }
        /// <summary>
        /// The parameter is taken as radians; a missing or non-numeric one gives 0.
        /// </summary>
        protected static void ExecuteRotateCameraAroundXAxisCommand(object sender, ExecutedRoutedEventArgs e) {

            D3dScenePresenter c = sender as D3dScenePresenter;
            if (null == c) return;

            float radians = 0;
            float.TryParse(Convert.ToString(e.Parameter), out radians);

            c.RotateCameraAroundXAxis(radians);
        }
        /// <summary>
        /// Rotations named "Camera" are centred on the target position, clockwise.
        /// </summary>
        protected void RotateCameraAroundXAxis(float radians) {

            PerformSceneAction(() => {
                if (null != CurrentScene) {
                    CurrentScene.Camera.RelativeRotateX(radians, CameraTransformationCenterPosition.TargetPosition, CameraRotationDirection.Clockwise);
                }
            });
        }
        private static RoutedCommand _rotateCameraAroundYAxisCommand;
        public static RoutedCommand RotateCameraAroundYAxisCommand {
            get { return _rotateCameraAroundYAxisCommand ?? (_rotateCameraAroundYAxisCommand = new RoutedCommand("RotateCameraAroundYAxis", typeof(D3dScenePresenter))); }
        }
        protected static void CanExecuteRotateCameraAroundYAxisCommand(object sender, CanExecuteRoutedEventArgs e) {

            D3dScenePresenter c = sender as D3dScenePresenter;
            if (null == c) return;
            e.CanExecute = true;
        }
        protected static void ExecuteRotateCameraAroundYAxisCommand(object sender, ExecutedRoutedEventArgs e) {

            D3dScenePresenter c = sender as D3dScenePresenter;
            if (null == c) return;

            float radians = 0;
            float.TryParse(Convert.ToString(e.Parameter), out radians);

            c.RotateCameraAroundYAxis(radians);
        }
        /// <summary>
        /// Y-axis counterpart, also centred on the target.
        /// </summary>
        protected void RotateCameraAroundYAxis(float radians) {

            PerformSceneAction(() => {
                if (null != CurrentScene) {
                    CurrentScene.Camera.RelativeRotateY(radians, CameraTransformationCenterPosition.TargetPosition, CameraRotationDirection.Clockwise);
                }
            });
        }
        private static RoutedCommand _rotateCameraAroundZAxisCommand;
        public static RoutedCommand RotateCameraAroundZAxisCommand {
            get { return _rotateCameraAroundZAxisCommand ?? (_rotateCameraAroundZAxisCommand = new RoutedCommand("RotateCameraAroundZAxis", typeof(D3dScenePresenter))); }
        }
        protected static void CanExecuteRotateCameraAroundZAxisCommand(object sender, CanExecuteRoutedEventArgs e) {

            D3dScenePresenter c = sender as D3dScenePresenter;
            if (null == c) return;
            e.CanExecute = true;
        }
        protected static void ExecuteRotateCameraAroundZAxisCommand(object sender, ExecutedRoutedEventArgs e) {

            D3dScenePresenter c = sender as D3dScenePresenter;
            if (null == c) return;

            float radians = 0;
            float.TryParse(Convert.ToString(e.Parameter), out radians);

            c.RotateCameraAroundZAxis(radians);
        }
        /// <summary>
        /// Z-axis counterpart, also centred on the target.
        /// </summary>
        protected void RotateCameraAroundZAxis(float radians) {

            PerformSceneAction(() => {
                if (null != CurrentScene) {
                    CurrentScene.Camera.RelativeRotateZ(radians, CameraTransformationCenterPosition.TargetPosition, CameraRotationDirection.Clockwise);
                }
            });
        }
        private static RoutedCommand _rotateTargetAroundXAxisCommand;
        public static RoutedCommand RotateTargetAroundXAxisCommand {
            get { return _rotateTargetAroundXAxisCommand ?? (_rotateTargetAroundXAxisCommand = new RoutedCommand("RotateTargetAroundXAxis", typeof(D3dScenePresenter))); }
        }
        protected static void CanExecuteRotateTargetAroundXAxisCommand(object sender, CanExecuteRoutedEventArgs e) {

            D3dScenePresenter c = sender as D3dScenePresenter;
            if (null == c) return;
            e.CanExecute = true;
        }
        protected static void ExecuteRotateTargetAroundXAxisCommand(object sender, ExecutedRoutedEventArgs e) {

            D3dScenePresenter c = sender as D3dScenePresenter;
            if (null == c) return;

            float radians = 0;
            float.TryParse(Convert.ToString(e.Parameter), out radians);

            c.RotateTargetAroundXAxis(radians);
        }
        /// <summary>
        /// Rotations named "Target" are centred on the camera position, clockwise.
        /// </summary>
        protected void RotateTargetAroundXAxis(float radians) {

            PerformSceneAction(() => {
                if (null != CurrentScene) {
                    CurrentScene.Camera.RelativeRotateX(radians, CameraTransformationCenterPosition.CameraPosition, CameraRotationDirection.Clockwise);
                }
            });
        }
        private static RoutedCommand _rotateTargetAroundYAxisCommand;
        public static RoutedCommand RotateTargetAroundYAxisCommand {
            get { return _rotateTargetAroundYAxisCommand ?? (_rotateTargetAroundYAxisCommand = new RoutedCommand("RotateTargetAroundYAxis", typeof(D3dScenePresenter))); }
        }
        protected static void CanExecuteRotateTargetAroundYAxisCommand(object sender, CanExecuteRoutedEventArgs e) {

            D3dScenePresenter c = sender as D3dScenePresenter;
            if (null == c) return;
            e.CanExecute = true;
        }
        protected static void ExecuteRotateTargetAroundYAxisCommand(object sender, ExecutedRoutedEventArgs e) {

            D3dScenePresenter c = sender as D3dScenePresenter;
            if (null == c) return;

            float radians = 0;
            float.TryParse(Convert.ToString(e.Parameter), out radians);

            c.RotateTargetAroundYAxis(radians);
        }
        /// <summary>
        /// Y-axis counterpart, centred on the camera position.
        /// </summary>
        protected void RotateTargetAroundYAxis(float radians) {

            PerformSceneAction(() => {
                if (null != CurrentScene) {
                    CurrentScene.Camera.RelativeRotateY(radians, CameraTransformationCenterPosition.CameraPosition, CameraRotationDirection.Clockwise);
                }
            });
        }
        private static RoutedCommand _rotateTargetAroundZAxisCommand;
        public static RoutedCommand RotateTargetAroundZAxisCommand {
            get { return _rotateTargetAroundZAxisCommand ?? (_rotateTargetAroundZAxisCommand = new RoutedCommand("RotateTargetAroundZAxis", typeof(D3dScenePresenter))); }
        }
        protected static void CanExecuteRotateTargetAroundZAxisCommand(object sender, CanExecuteRoutedEventArgs e) {

            D3dScenePresenter c = sender as D3dScenePresenter;
            if (null == c) return;
            e.CanExecute = true;
        }
        protected static void ExecuteRotateTargetAroundZAxisCommand(object sender, ExecutedRoutedEventArgs e) {

            D3dScenePresenter c = sender as D3dScenePresenter;
            if (null == c) return;

            float radians = 0;
            float.TryParse(Convert.ToString(e.Parameter), out radians);

            c.RotateTargetAroundZAxis(radians);
        }
        /// <summary>
        /// Z-axis counterpart, centred on the camera position.
        /// </summary>
        protected void RotateTargetAroundZAxis(float radians) {

            PerformSceneAction(() => {
                if (null != CurrentScene) {
                    CurrentScene.Camera.RelativeRotateZ(radians, CameraTransformationCenterPosition.CameraPosition, CameraRotationDirection.Clockwise);
                }
            });
        }
        #endregion

        #region Events / Delegates

        #region MouseOverShapeChanged

        /// <summary>
        /// Registered in the static constructor with bubble routing.
        /// </summary>
        public static readonly RoutedEvent MouseOverShapeChangedEvent;
        /// <summary>
        /// Stored in the element's routed-handler table rather than in a delegate field.
        /// </summary>
        public event MouseOverShapeChangedRoutedEventHandler MouseOverShapeChanged {

            add { base.AddHandler(MouseOverShapeChangedEvent, value); }
            remove { base.RemoveHandler(MouseOverShapeChangedEvent, value); }
        }

        #endregion

        #endregion

        #region Methods

        /// <summary>
        /// Stops both worker threads before base disposal, so no frame or pick is running when the
        /// base class releases its resources.
        /// </summary>
        public override void Dispose() {

            StopRenderSceneThread();
            StopPickThread();

            base.Dispose();
        }
        #endregion

        #region Sub classes

        #region Class MouseMoveOperation

        /// <summary>
        /// Maps a camera operation to an exact mouse-button and modifier state; the move handler
        /// runs each operation whose mapping fits.
        /// </summary>
        public class MouseMoveOperation {

            /// <summary>
            /// Every button starts released and no modifier is required, so a mapping states only
            /// what must be pressed and anything else must be up.
            /// </summary>
            public MouseMoveOperation() {

                Operation = CameraOperation.None;

                LeftButtonState = MouseButtonState.Released;
                MiddleButtonState = MouseButtonState.Released;
                RightButtonState = MouseButtonState.Released;
                XButton1State = MouseButtonState.Released;
                XButton2State = MouseButtonState.Released;

                Modifiers = ModifierKeys.None;
            }
            public CameraOperation Operation {
                get;
                set;
            }
            public MouseButtonState LeftButtonState {
                get;
                set;
            }
            public MouseButtonState MiddleButtonState {
                get;
                set;
            }
            public MouseButtonState RightButtonState {
                get;
                set;
            }
            public MouseButtonState XButton1State {
                get;
                set;
            }
            public MouseButtonState XButton2State {
                get;
                set;
            }
            public ModifierKeys Modifiers {
                get;
                set;
            }
            /// <summary>
            /// Both mouse and keyboard state must fit.
            /// </summary>
            public bool IsCurrentStateFitting() {

                return IsMouseCurrentStateFitting() && IsKeyboardCurrentStateFitting();
            }
            /// <summary>
            /// All five buttons are compared, so an extra pressed button makes the mapping fail.
            /// </summary>
            public bool IsMouseCurrentStateFitting() {

                return (
                    Mouse.LeftButton == LeftButtonState &&
                    Mouse.MiddleButton == MiddleButtonState &&
                    Mouse.RightButton == RightButtonState &&
                    Mouse.XButton1 == XButton1State &&
                    Mouse.XButton2 == XButton2State
                );
            }
            /// <summary>
            /// Builds the current modifier set from left and right keys, so either side counts.
            /// </summary>
            public bool IsKeyboardCurrentStateFitting() {

                ModifierKeys currentModifiers = ModifierKeys.None;

                if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift)) {
                    currentModifiers = currentModifiers | ModifierKeys.Shift;
                }
                if (Keyboard.IsKeyDown(Key.LeftAlt) || Keyboard.IsKeyDown(Key.RightAlt)) {
                    currentModifiers = currentModifiers | ModifierKeys.Alt;
                }
                if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)) {
                    currentModifiers = currentModifiers | ModifierKeys.Control;
                }
                if (Keyboard.IsKeyDown(Key.LWin) || Keyboard.IsKeyDown(Key.RWin)) {
                    currentModifiers = currentModifiers | ModifierKeys.Windows;
                }

                // Exact equality: held Shift+Ctrl does not fit a Shift-only mapping.
                return (currentModifiers == Modifiers);
            }
        }

        #endregion

        #region Class RegionIndicatorAdorner

        /// <summary>
        /// Draws the selection rectangle over the D3D region and records the normalized rectangle
        /// it drew, which ApplyZoomToRegion reads.
        /// </summary>
        protected class RegionIndicatorAdorner : Adorner {

            /// <summary>
            /// Starts hidden and ignores hit testing, so it never takes mouse input from the region
            /// below.
            /// </summary>
            public RegionIndicatorAdorner(UIElement adornedElement) : base(adornedElement) {

                Visibility = Visibility.Hidden;
                IsHitTestVisible = false;

                FillBrush = new SolidColorBrush(new Color() { A = 128, R = 0, G = 0, B = 0 });
                BorderPen = new Pen(new SolidColorBrush(new Color() { A = 128, R = 255, G = 255, B = 255 }), 2) { DashStyle = new DashStyle(new double[] { 5, 5 }, 0) };
            }
            /// <summary>
            /// The requested rectangle's anchor in region units, set by StartZoomToRegion.
            /// </summary>
            public double RectangleTop {
                get;
                set;
            }
            public double RectangleLeft {
                get;
                set;
            }
            /// <summary>
            /// Requested size, which may be negative when dragged left or up from the anchor.
            /// </summary>
            public double RectangleWidth {
                get;
                set;
            }
            public double RectangleHeight {
                get;
                set;
            }
            /// <summary>
            /// Top-left corner after normalisation, set only by OnRender.
            /// </summary>
            public double ActualRectangleTop {
                get;
                private set;
            }
            public double ActualRectangleLeft {
                get;
                private set;
            }
            /// <summary>
            /// Backing fields let OnRender pass them by reference to AdjustActualSize.
            /// </summary>
            private double _actualRectangleWidth;
            public double ActualRectangleWidth {
                get { return _actualRectangleWidth; }
            }
            private double _actualRectangleHeight;
            public double ActualRectangleHeight {
                get { return _actualRectangleHeight; }
            }
            /// <summary>
            /// When true, OnRender shrinks the rectangle to the adorned element's aspect ratio.
            /// </summary>
            public bool KeepAspectRatio {
                get;
                set;
            }
            public Brush FillBrush {
                get;
                set;
            }
            public Pen BorderPen {
                get;
                set;
            }
            /// <summary>
            /// Computes the rectangle to draw from the requested one, optionally fixing its aspect,
            /// then normalises negative sizes into a positive rectangle and draws it.
            /// </summary>
            protected override void OnRender(DrawingContext drawingContext) {

                // Getting the actual size
                _actualRectangleWidth = RectangleWidth;
                _actualRectangleHeight = RectangleHeight;

                if (KeepAspectRatio) {
                    AdjustActualSize(ref _actualRectangleWidth, ref _actualRectangleHeight);
                }

                // A negative size moves the corner back: left 100 with width −30 gives left 70 and
                // width 30.
                ActualRectangleTop = _actualRectangleHeight > 0 ? RectangleTop : RectangleTop + _actualRectangleHeight;
                ActualRectangleLeft = _actualRectangleWidth > 0 ? RectangleLeft : RectangleLeft + _actualRectangleWidth;

                // Adjusting own size
                Width = Math.Abs(_actualRectangleWidth);
                // The adorner's own Width and Height hold the absolute size, which
                // ApplyZoomToRegion uses as the region extent.
                Height = Math.Abs(_actualRectangleHeight);

                // Drawing new rectangle
                Rect newRect = new Rect(ActualRectangleLeft, ActualRectangleTop, Width, Height);
                // The rectangle is drawn from the normalised corner and size, with the current
                // fill and border.
                drawingContext.DrawRectangle(FillBrush, BorderPen, newRect);
            }
            /// <summary>
            /// Shrinks the longer side relative to the adorned element, keeping signs; if the
            /// element is not a Rectangle the size is left as is.
            /// </summary>
            private void AdjustActualSize(ref double actualRectangleWidth, ref double actualRectangleHeight) {

                Rectangle rect = AdornedElement as Rectangle;
                if (null == rect) return;

                double widthRatio = Math.Abs(actualRectangleWidth / rect.ActualWidth);
                double heightRatio = Math.Abs(actualRectangleHeight / rect.ActualHeight);

                // On a 400×300 element, 200×60 gives ratios 0.5 and 0.2, so width becomes 200·0.4
                // = 80 and the rectangle is 80×60, which is 4:3.
                if (widthRatio < heightRatio) {

                    actualRectangleHeight = actualRectangleHeight * (widthRatio / heightRatio);

                } else {

                    actualRectangleWidth = actualRectangleWidth * (heightRatio / widthRatio);
                }
            }
        }

        #endregion

        #endregion
    }

    #endregion

    #region Class MouseOverShapeChangedRoutedEventHandler

    /// <summary>
    /// Handler type for MouseOverShapeChangedEvent.
    /// </summary>
    public delegate void MouseOverShapeChangedRoutedEventHandler(object o, MouseOverShapeChangedRoutedEventArgs e);
    /// <summary>
    /// Carries the shapes before and after a hover change; either may be null when the pointer
    /// enters or leaves empty space.
    /// </summary>
    public class MouseOverShapeChangedRoutedEventArgs : RoutedEventArgs {

        public MouseOverShapeChangedRoutedEventArgs(RoutedEvent routedEvent)
            : base(routedEvent) {
        }
        public MouseOverShapeChangedRoutedEventArgs(RoutedEvent routedEvent, object source)
            : base(routedEvent, source) {
        }
        /// <summary>
        /// Internal setters mean only this assembly fills in the shapes.
        /// </summary>
        public D3dShape OldShape {
            get;
            internal set;
        }
        public D3dShape NewShape {
            get;
            internal set;
        }
    }

    #endregion
}
