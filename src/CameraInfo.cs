namespace WellaRel.SyncPics
{
  /// <summary>
  /// One camera model, the element type of ImageInfo.CameraModels.
  /// </summary>
  public class CameraInfo
  {
  }
}
