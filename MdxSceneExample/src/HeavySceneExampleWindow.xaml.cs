/*
 * Builds a large pool of six-pointed star shapes at distinct grid cells, hands the first part of
 * it to an ExtendedD3dScene, and keeps it animated from a background thread. That thread calls
 * mdxSceneHost.PerformSceneAction(UpdateScene) about every 10 ms. UpdateScene resizes the scene's
 * shape list to match the slider-driven count and turns each shape around its own axis. The two
 * checkbox-backed dependency properties pass their changes through the same PerformSceneAction
 * route. After each render, ExtendedD3dScene reports the static DemoContext.RenderedStars counter,
 * and the window shows it on the UI thread. Star draws six Pyramid parts that all share one static
 * vertex array. MarkBox draws a half-transparent box around a chosen shape.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using MdxScene.Lights;
using MdxScene.Shapes;
using MdxWpfInteroperability;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using System;
using System.Threading.Tasks;

namespace MdxScene.Example
{
    /// <summary>
    /// Interaction logic for HeavySceneExampleWindow.xaml
    /// </summary>
    public partial class HeavySceneExampleWindow : Window
    {
        /// <summary>
        /// Defaults to false; each change is forwarded to the scene by OnRenderParallellyChanged.
        /// </summary>
        public static readonly DependencyProperty RenderParallellyProperty =
            DependencyProperty.Register("RenderParallelly", typeof(bool), typeof(HeavySceneExampleWindow),
                                        new UIPropertyMetadata(false, OnRenderParallellyChanged));

        /// <summary>
        /// Defaults to false; each change is forwarded, inverted, to the scene's
        /// RenderShapesAlsoIfOutOfView by OnDiscardOutOfViewChanged.
        /// </summary>
        public static readonly DependencyProperty DiscardOutOfViewProperty =
            DependencyProperty.Register("DiscardOutOfView", typeof(bool), typeof(HeavySceneExampleWindow),
                                        new UIPropertyMetadata(false, OnDiscardOutOfViewChanged));

        /// <summary>
        /// Size of the pre-built pool; the slider picks a fraction of it.
        /// </summary>
        private readonly int _maxShapesCount = 10000;

        private ExtendedD3dScene _scene;
        private D3dShape[] _shapes;
        /// <summary>
        /// Written on the UI thread by the slider handler and read by UpdateScene, which runs
        /// through PerformSceneAction.
        /// </summary>
        private int _currentShapesCount;

        private Thread _updateThread;
        /// <summary>
        /// Polled by the update loop; setting it to false makes the loop exit after its current
        /// pass.
        /// </summary>
        private bool _continueUpdateThread = false;

        public HeavySceneExampleWindow()
        {
            InitializeComponent();
            DataContext = this;

            // InitShapes must run first, because InitScene takes its initial shapes from _shapes.
            InitShapes();
            InitScene();
        }

        /// <summary>
        /// Places each star in a free cell of a max³ grid, so no two stars overlap. With 10000
        /// shapes, max = (int)(100 * 1.5) = 150, which gives 3,375,000 cells. Random retries
        /// therefore rarely repeat and always find a free cell.
        /// </summary>
        private void InitShapes()
        {
            _shapes = new D3dShape[_maxShapesCount];

            var max = (int)(Math.Sqrt(_maxShapesCount) * 1.5);
            // Marks occupied cells; set after each placement so the retry loop skips them.
            var filled = new bool[max, max, max];

            var colors = new[] { Color.Red, Color.Green, Color.Blue, Color.Yellow, Color.Purple };

            var random = new Random(DateTime.Now.Millisecond);
            for (var i = 0; i < _maxShapesCount; i++)
            {
                var x = random.Next(max);
                var y = random.Next(max);
                var z = random.Next(max);
                while (filled[x, y, z])
                {
                    x = random.Next(max);
                    y = random.Next(max);
                    z = random.Next(max);
                }

                var color = random.Next(colors.Length);
                // 0, 1 or 2, which selects RotationX, RotationY or RotationZ in UpdateScene.
                var rotationAxis = random.Next(3);

                const float sizeFactor = 30;
                // Subtracting max/2 centres the grid on the origin, and multiplying by the cell
                // spacing of 30 spreads it out. For example, cell 0 gives (0 - 75) * 30 = -2250
                // and cell 149 gives 2220. Scaling by the same 30 makes a unit-sized star fill its
                // cell.
                D3dShape shape = new ExtendedStar
                {
                    DefaultMaterial = new Material { Diffuse = colors[color] },
                    TranslationX = (x - max/2f)*sizeFactor,
                    TranslationY = (y - max/2f)*sizeFactor,
                    TranslationZ = (z - max/2f)*sizeFactor,
                    ScalingX = sizeFactor,
                    ScalingY = sizeFactor,
                    ScalingZ = sizeFactor,
                    RotationAxis = rotationAxis,
                };

                _shapes[i] = shape;
                filled[x, y, z] = true;
            }
        }

        /// <summary>
        /// Reads the checkboxes' initial state, then wires lights, the render counter and the
        /// initial shape subset into the host.
        /// </summary>
        private void InitScene()
        {
            _scene = new ExtendedD3dScene
                         {
                             ClearColor = Color.Gray,
                             RenderShapesParallelly = cbRenderParallelly.IsChecked ?? false,
                             RenderShapesAlsoIfOutOfView = cbDiscardOutOfView.IsChecked == false
                         };
            // The far plane sits well beyond the ±2250 extent of the grid.
            _scene.Camera.ZFarPlane = 60000f;
            // The handler is raised by ExtendedD3dScene.Render, so the text update is marshalled
            // to the UI thread with Dispatcher.Invoke, which waits at most 2000 ms.
            _scene.SceneRendered += (renderedStars) => Dispatcher.Invoke(new ThreadStart(() =>
                {
                    txtRenderedStars.Text = renderedStars.ToString();
                }),
                TimeSpan.FromMilliseconds(2000));
            _scene.Lights.Add(new D3dDirectionalLight { XDirection = 1, YDirection = -1, ZDirection = -1, Diffuse = Color.DimGray });
            _scene.Lights.Add(new D3dDirectionalLight { XDirection = -1, YDirection = 1, ZDirection = 1, Diffuse = Color.Gray });

            // Starts with half of the pool, 5000 of 10000 stars.
            _currentShapesCount = _maxShapesCount / 2;
            _scene.Shapes.AddRange(_shapes.Take(_currentShapesCount));
            txtTotalStars.Text = _currentShapesCount.ToString();

            mdxSceneHost.Scene = _scene;
        }

        /// <summary>
        /// Runs as a scene action. The shape list is rebuilt only when the count has changed. It
        /// always takes the first N pool entries, so the same star objects come back with their
        /// current rotation.
        /// </summary>
        private void UpdateScene()
        {
            if (_scene.Shapes.Count != _currentShapesCount)
            {
                _scene.Shapes.Clear();
                _scene.Shapes.AddRange(_shapes.Take(_currentShapesCount));
            }

            // Each shape is handled by exactly one worker and adds 0.1 rad to one rotation per
            // call. A shape that is not an ExtendedStar falls back to axis 0.
            Parallel.ForEach(_scene.Shapes,
                             shape =>
                                 {
                                     const float angle = 0.1f;
                                     var star = shape as ExtendedStar;
                                     var rotationAxis = star != null ? star.RotationAxis : 0;
                                     switch (rotationAxis)
                                     {
                                         case 0: shape.RotationX += angle; break;
                                         case 1: shape.RotationY += angle; break;
                                         case 2: shape.RotationZ += angle; break;
                                         default: break;
                                     }
                                 });
        }

        /// <summary>
        /// The flag is set before Start so the first loop test passes. The 10 ms sleep limits the
        /// loop to roughly 100 passes per second.
        /// </summary>
        private void StartUpdateThread()
        {
            _continueUpdateThread = true;
            _updateThread = new Thread(
                () =>
                {
                    while (_continueUpdateThread)
                    {
                        mdxSceneHost.PerformSceneAction(UpdateScene);
                        Thread.Sleep(10);
                    }
                });
            _updateThread.Start();
        }

        /// <summary>
        /// Clears the flag, then Join blocks until the current pass finishes. The null check makes
        /// a second call, or a call before Window_Loaded, do nothing.
        /// </summary>
        private void StopUpdateThread()
        {
            if (_updateThread != null)
            {
                _continueUpdateThread = false;
                _updateThread.Join();
                _updateThread = null;
            }
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // Stops the background loop so it no longer queues scene actions after the window
            // closes.
            StopUpdateThread();
        }

        private void starsCountSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Ignores changes raised before the window has loaded.
            if (!IsLoaded) return;

            // The slider value is a fraction of the pool; for example, 0.25 gives 2500 stars. The
            // scene picks up the new count on the next UpdateScene pass.
            _currentShapesCount = (int)(_maxShapesCount * starsCountSlider.Value);
            txtTotalStars.Text = _currentShapesCount.ToString();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The update thread starts only once the window has loaded.
            StartUpdateThread();
        }

        private void mdxSceneHost_D3dSurfaceMouseWheel(object sender, D3dSurfaceMouseWheelEventArgs e)
        {
            // With a wheel delta of 120, delta is 0.12 and the factor is 0.88; a delta of -120
            // gives 1.12.
            var delta = e.MouseWheelEventArgs.Delta / 1000f;
            var factor = 1f - delta;
            Controls.D3dScenePresenter.UniformZoomCommand.Execute(factor, mdxSceneHost);
        }

        public bool RenderParallelly
        {
            get { return (bool)GetValue(RenderParallellyProperty); }
            set { SetValue(RenderParallellyProperty, value); }
        }

        /// <summary>
        /// Reads the new value and the scene on the UI thread, then queues the assignment through
        /// PerformSceneAction instead of setting it directly.
        /// </summary>
        private static void OnRenderParallellyChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            var window = sender as HeavySceneExampleWindow;
            if (window == null) return;

            var isRenderParallelly = window.RenderParallelly;
            var scene = window._scene;
            window.mdxSceneHost.PerformSceneAction(() => scene.RenderShapesParallelly = isRenderParallelly);
        }

        public bool DiscardOutOfView
        {
            get { return (bool)GetValue(DiscardOutOfViewProperty); }
            set { SetValue(DiscardOutOfViewProperty, value); }
        }

        private static void OnDiscardOutOfViewChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            var window = sender as HeavySceneExampleWindow;
            if (window == null) return;

            // Discarding out-of-view shapes is the inverse of RenderShapesAlsoIfOutOfView.
            var isDiscardOutOfView = window.DiscardOutOfView;
            var scene = window._scene;
            window.mdxSceneHost.PerformSceneAction(() => scene.RenderShapesAlsoIfOutOfView = !isDiscardOutOfView);
        }
    }

    /// <summary>
    /// Extends <see cref="D3dScene"/> allowing the definition of an action to be called at the end
    /// of the <see cref="Render"/> method.
    /// <para>This class is used to count the rendered stars and show the information in the text blocks.</para>
    /// </summary>
    public class ExtendedD3dScene : D3dScene
    {
        /// <summary>
        /// The counter is static, so it is reset before each base render and then read once the
        /// render is done.
        /// </summary>
        public override void Render(Device d3dDevice)
        {
            DemoContext.RenderedStars = 0;

            base.Render(d3dDevice);

            if (SceneRendered != null)
            {
                SceneRendered(DemoContext.RenderedStars);
            }
        }

        public event Action<int> SceneRendered;
    }

    /// <summary>
    /// Define a Star as a composition of six pyramids.
    /// </summary>
    public class Star : D3dShape
    {
        /// <summary>
        /// A separate composite holding the six pyramids; Render and hit testing are delegated to
        /// it.
        /// </summary>
        protected D3dComposedShape _composedStar;

        public Star()
        {
            // The parts are created once per star, with RenderShapesParallelly enabled on the
            // composite.
            _composedStar = new D3dComposedShape { RenderShapesParallelly = true };
            InitStar();
        }

        /// <summary>
        /// Each pyramid is 0.2 wide and (1 - 0.2) / 2 = 0.4 tall, and its centre is moved 0.5 - 0.2
        /// = 0.3 along its axis. It therefore spans 0.1 to 0.5, so the tips reach the faces of the
        /// unit cube. The six bases enclose a central 0.2 cube. Every part is created with
        /// IsPickable = false.
        /// </summary>
        private void InitStar()
        {
            var pyramideWidth = 0.2f;
            var pyramideHeight = (1 - pyramideWidth) / 2;
            var pyramideTranslationY = 0.5f - pyramideHeight / 2;

            // Up
            var pyramide = new Pyramid
            {
                ScalingX = pyramideWidth,
                ScalingY = pyramideHeight,
                ScalingZ = pyramideWidth,
                TranslationY = pyramideTranslationY,
                IsPickable = false
            };
            _composedStar.Shapes.Add(pyramide);

            // Down
            pyramide = new Pyramid
            {
                ScalingX = pyramideWidth,
                ScalingY = pyramideHeight,
                ScalingZ = pyramideWidth,
                RotationZ = (float)Math.PI,
                TranslationY = -pyramideTranslationY,
                IsPickable = false
            };
            _composedStar.Shapes.Add(pyramide);

            // Right
            pyramide = new Pyramid
            {
                ScalingX = pyramideWidth,
                ScalingY = pyramideHeight,
                ScalingZ = pyramideWidth,
                RotationZ = -(float)Math.PI / 2,
                TranslationX = pyramideTranslationY,
                IsPickable = false
            };
            _composedStar.Shapes.Add(pyramide);

            // Left
            pyramide = new Pyramid
            {
                ScalingX = pyramideWidth,
                ScalingY = pyramideHeight,
                ScalingZ = pyramideWidth,
                RotationZ = (float)Math.PI / 2,
                TranslationX = -pyramideTranslationY,
                IsPickable = false
            };
            _composedStar.Shapes.Add(pyramide);

            // Front
            pyramide = new Pyramid
            {
                ScalingX = pyramideWidth,
                ScalingY = pyramideHeight,
                ScalingZ = pyramideWidth,
                RotationX = (float)Math.PI / 2,
                TranslationZ = pyramideTranslationY,
                IsPickable = false
            };
            _composedStar.Shapes.Add(pyramide);

            // Back
            pyramide = new Pyramid
            {
                ScalingX = pyramideWidth,
                ScalingY = pyramideHeight,
                ScalingZ = pyramideWidth,
                RotationX = -(float)Math.PI / 2,
                TranslationZ = -pyramideTranslationY,
                IsPickable = false
            };
            _composedStar.Shapes.Add(pyramide);
        }

        /// <summary>
        /// Copies the star's visibility, material, culling flag and environment data to the
        /// composite and its parts on every call, so later changes to the star reach them. It also
        /// sets the star as the composite's Parent.
        /// </summary>
        public override void Render(Device d3dDevice)
        {
            _composedStar.IsVisible = IsVisible;
            _composedStar.DefaultMaterial = DefaultMaterial;
            // The material is pushed to each pyramid as well as to the composite.
            _composedStar.Shapes.ForEach(s => s.DefaultMaterial = DefaultMaterial);
            _composedStar.RenderAlsoIfOutOfView = RenderAlsoIfOutOfView;
            _composedStar.Parent = this;
            _composedStar.EnvironmentData = EnvironmentData;
            _composedStar.Render(d3dDevice);
        }

        public override void AddPointIntersections(Device d3dDevice, float surfaceX, float surfaceY, List<IntersectResult> targetIntersectionsList)
        {
            // Hit-test visibility is synced before the query so the composite follows the star's
            // current setting.
            _composedStar.IsHitTestVisible = IsHitTestVisible;
            _composedStar.AddPointIntersections(d3dDevice, surfaceX, surfaceY, targetIntersectionsList);
        }

        public override void AddRayIntersections(Vector3 rayOrigin, Vector3 rayDirection, List<IntersectResult> targetIntersectionsList)
        {
            _composedStar.IsHitTestVisible = IsHitTestVisible;
            _composedStar.AddRayIntersections(rayOrigin, rayDirection, targetIntersectionsList);
        }
    }

    /// <summary>
    /// Define a Pyramid as a single shape
    /// </summary>
    public class Pyramid : D3dSingleShape
    {
        /// <summary>
        /// Four side triangles plus a base square split into two give 6 triangles and 3 * 6 = 18
        /// vertices.
        /// </summary>
        private const int _verticesNumber = 18;
        private const int _trianglesNumber = 6;

        /// <summary>
        /// Static, so every Pyramid instance shares one vertex array and one triangle list, each
        /// built once.
        /// </summary>
        private static CustomVertex.PositionNormal[] _pyramidVertices;
        private static TrianglePointsPositions[] _pyramidTriangles;

        /// <summary>
        /// Double-checked: the unlocked test skips the lock once the data exists, and the locked
        /// test stops a second build.
        /// </summary>
        protected override void InitDrawing()
        {
            if (_pyramidVertices != null) return;

            lock (_shapeLoaderLock)
            {
                if (_pyramidVertices != null) return;

                // A unit pyramid with its apex at y = 0.5 and its square base at y = -0.5.
                var head = new Vector3(0, 0.5f, 0);
                var leftFront = new Vector3(-0.5f, -0.5f, 0.5f);
                var rightFront = new Vector3(0.5f, -0.5f, 0.5f);
                var leftBack = new Vector3(-0.5f, -0.5f, -0.5f);
                var rightBack = new Vector3(0.5f, -0.5f, -0.5f);

                // A side face rises 1 over a horizontal run of 0.5, so its normal is proportional
                // to (0, 0.5, 1). Normalised, that is (0, 1/√5, 2/√5) = (0, √0.2, √0.8), which has
                // unit length because 0.2 + 0.8 = 1.
                var normalY = (float) Math.Sqrt(0.2);
                var normalHorizontal = (float) Math.Sqrt(0.8);

                var normalFront = new Vector3(0, normalY, normalHorizontal);
                var normalBack = new Vector3(0, normalY, -normalHorizontal);
                var normalLeft = new Vector3(-normalHorizontal, normalY, 0);
                var normalRight = new Vector3(normalHorizontal, normalY, 0);
                var normalBottom = new Vector3(0, -1, 0);

                var verticesArray = new CustomVertex.PositionNormal[_verticesNumber];
                // Front
                SetPositionNormalTriangle(verticesArray, 0, rightFront, head, leftFront, normalFront);
                // Left
                SetPositionNormalTriangle(verticesArray, 3, leftFront, head, leftBack, normalLeft);
                // Right
                SetPositionNormalTriangle(verticesArray, 6, rightBack, head, rightFront, normalRight);
                // Back
                SetPositionNormalTriangle(verticesArray, 9, leftBack, head, rightBack, normalBack);
                // Bottom
                SetPositionNormalRectangle(verticesArray, 12, rightFront, leftFront, leftBack, rightBack, normalBottom);

                // The finished array is published in one step, and only inside the lock.
                _pyramidVertices = verticesArray;
            }
        }

        protected override void Draw(Device d3dDevice)
        {
            // Nothing is drawn until InitDrawing has built the shared vertices.
            if (_pyramidVertices == null) return;

            d3dDevice.VertexFormat = VertexFormats.Position | VertexFormats.Normal;
            d3dDevice.DrawUserPrimitives(PrimitiveType.TriangleList, _trianglesNumber, _pyramidVertices);
        }

        /// <summary>
        /// Groups the shared vertices into triples, one triangle per 3 consecutive entries. It
        /// returns null until the vertices exist, and caches the result under the same lock.
        /// </summary>
        protected override IEnumerable<TrianglePointsPositions> GetTrianglesPointsPositions()
        {
            if (_pyramidTriangles != null) return _pyramidTriangles;
            if (_pyramidVertices == null) return null;

            lock (_shapeLoaderLock)
            {
                if (_pyramidTriangles == null)
                {
                    var triangles = new TrianglePointsPositions[_trianglesNumber];
                    for (var i = 0; i < _trianglesNumber; i++)
                    {
                        triangles[i] = new TrianglePointsPositions
                        {
                            Position1 = _pyramidVertices[i * 3].Position,
                            Position2 = _pyramidVertices[i * 3 + 1].Position,
                            Position3 = _pyramidVertices[i * 3 + 2].Position,
                        };
                    }
                    _pyramidTriangles = triangles;
                }
            }
            return _pyramidTriangles;
        }

        private void SetPositionNormalTriangle(CustomVertex.PositionNormal[] verticesArray, int startIndex, Vector3 firstPosition, Vector3 secondPosition,
                                               Vector3 thirdPosition, Vector3 normal)
        {
            verticesArray[startIndex].Position = firstPosition;
            verticesArray[startIndex].Normal = normal;
            verticesArray[startIndex + 1].Position = secondPosition;
            verticesArray[startIndex + 1].Normal = normal;
            verticesArray[startIndex + 2].Position = thirdPosition;
            verticesArray[startIndex + 2].Normal = normal;
        }

        /// <summary>
        /// Splits the quad into triangles (1, 2, 3) and (3, 4, 1), which share the diagonal from
        /// point 1 to point 3.
        /// </summary>
        private void SetPositionNormalRectangle(CustomVertex.PositionNormal[] verticesArray, int startIndex, Vector3 firstPosition, Vector3 secondPosition,
                                                Vector3 thirdPosition, Vector3 fourthPosition, Vector3 normal)
        {
            SetPositionNormalTriangle(verticesArray, startIndex, firstPosition, secondPosition, thirdPosition, normal);
            SetPositionNormalTriangle(verticesArray, startIndex + 3, thirdPosition, fourthPosition, firstPosition, normal);
        }
    }

    /// <summary>
    /// Context for the demo.
    /// This class provide easy access to global demo variables.
    /// </summary>
    public static class DemoContext
    {
        /// <summary>Counter used to display rendered stars.</summary>
        public static int RenderedStars { get; set; }
    }

    /// <summary>
    /// Define a marking box object that can be selected.
    /// </summary>
    public class MarkBox : D3dBox
    {
        private D3dShape _markedShape;

        public MarkBox()
        {
            // An alpha of 0.5 makes the box half transparent once Draw enables alpha blending.
            DefaultMaterial = new Material { DiffuseColor = new ColorValue(255, 255, 255, 0.5f) };
            IsHitTestVisible = false;
            IsPickable = false;
            // Hidden at first; it is shown only while a shape is marked.
            IsVisible = false;
        }

        public D3dShape MarkedShape
        {
            get { return _markedShape; }
            set
            {
                _markedShape = value;
                // Setting the marked shape to null hides the box again.
                IsVisible = null != _markedShape;
            }
        }

        // We override this method to define the position as that of the shape that MarkBox must be around
        public override Matrix GetActualWorldMatrix()
        {
            if (null == MarkedShape) return base.GetActualWorldMatrix();
            // The 1.1 scale is applied before the marked shape's world matrix, so the box is 10%
            // larger in that shape's own space.
            return Matrix.Scaling(1.1f, 1.1f, 1.1f) * MarkedShape.GetActualWorldMatrix();
        }

        // We override this method to draw as semitransparent to see the box although it may be closer to the camera than object it wraps
        protected override void Draw(Device d3dDevice)
        {
            // Saves the current blend state so it can be restored after drawing.
            var sourceBlend = d3dDevice.RenderState.SourceBlend;
            var destinationBlend = d3dDevice.RenderState.DestinationBlend;
            var alphaBlendEnabled = d3dDevice.RenderState.AlphaBlendEnable;

            d3dDevice.RenderState.SourceBlend = Blend.SourceAlpha;
            d3dDevice.RenderState.DestinationBlend = Blend.InvSourceAlpha;
            d3dDevice.RenderState.AlphaBlendEnable = true;

            base.Draw(d3dDevice);

            // Restoring the blend state keeps alpha blending from leaking into shapes drawn later.
            d3dDevice.RenderState.SourceBlend = sourceBlend;
            d3dDevice.RenderState.DestinationBlend = destinationBlend;
            d3dDevice.RenderState.AlphaBlendEnable = alphaBlendEnabled;
        }
    }

}
