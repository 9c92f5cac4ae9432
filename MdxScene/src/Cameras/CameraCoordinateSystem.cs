namespace MdxScene.Cameras
{
    /// <summary>
    /// Handedness of the camera's view and projection matrices.
    /// </summary>
    public enum CameraCoordinateSystem
    {
        LeftHanded,
        RightHanded
    }
}
