namespace MdxScene.Cameras
{
    /// <summary>
    /// The point that stays in place while the camera rotates.
    /// </summary>
    public enum CameraTransformationCenterPosition
    {
        CameraPosition,
        TargetPosition
    }
}
