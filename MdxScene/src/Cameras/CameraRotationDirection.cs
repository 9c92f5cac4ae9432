/*
 * Two values naming the way a camera rotation turns.
 */
namespace MdxScene.Cameras
{
    public enum CameraRotationDirection
    {
        Clockwise,
        CounterClockwise
    }
}
