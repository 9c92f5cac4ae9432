/*
 * The main menu window, which opens each example window modally through its two buttons.
 */
using System.Windows;

namespace MdxScene.Example
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }

        private void btnSceneManipulation_Click(object sender, RoutedEventArgs e)
        {
            new SceneManipulationExampleWindow().ShowDialog();
        }

        private void btnHeavyScene_Click(object sender, RoutedEventArgs e)
        {
            new HeavySceneExampleWindow().ShowDialog();
        }
    }
}
