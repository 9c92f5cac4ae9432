using System.Drawing;
using System.Windows;
using MdxScene.Controls;
using MdxScene.Lights;
using MdxScene.Shapes;
using Microsoft.DirectX.Direct3D;

namespace MdxScene.Example
{
    /// <summary>
    /// Interaction logic for SceneManipulationExampleWindow.xaml
    /// </summary>
    public partial class SceneManipulationExampleWindow : Window
    {
        private D3dScene _scene;
        private MarkBox _markBox;

        public SceneManipulationExampleWindow()
        {
            InitializeComponent();

            InitScene();
        }

        private void InitScene()
        {
            _scene = new D3dScene { ClearColor = Color.Gray };
            _scene.Lights.Add(new D3dDirectionalLight { XDirection = 1, YDirection = -1, ZDirection = -1, Diffuse = Color.White });

            _scene.Shapes.Add(new D3dBox
            {
                TranslationX = -150, ScalingX = 100, ScalingY = 100, ScalingZ = 100,
                DefaultMaterial = new Material { Diffuse = Color.Red }
            });
            _scene.Shapes.Add(new D3dBox
            {
                TranslationX = 150, TranslationZ = -100, ScalingX = 60, ScalingY = 160, ScalingZ = 60, RotationY = 0.5f,
                DefaultMaterial = new Material { Diffuse = Color.Green }
            });
            _scene.Shapes.Add(new D3dBox
            {
                TranslationY = -120, ScalingX = 400, ScalingY = 20, ScalingZ = 200,
                DefaultMaterial = new Material { Diffuse = Color.SteelBlue }
            });
            _scene.Shapes.Add(new Star
            {
                TranslationY = 130, ScalingX = 120, ScalingY = 120, ScalingZ = 120,
                DefaultMaterial = new Material { Diffuse = Color.Gold }
            });

            // The mark box comes last, so that it blends over the shape it marks. It is hidden
            // until it marks a shape, so the view below is fitted to the other shapes.
            _markBox = new MarkBox();
            _scene.Shapes.Add(_markBox);
            _scene.AdjustCameraView();

            mdxSceneHost.Scene = _scene;
        }

        private void mdxSceneHost_MouseOverShapeChanged(object o, MouseOverShapeChangedRoutedEventArgs e)
        {
            // The shape is read here, on the UI thread; the mark changes between frames.
            var newShape = e.NewShape;
            mdxSceneHost.PerformSceneAction(() => _markBox.MarkedShape = newShape);
        }
    }
}
