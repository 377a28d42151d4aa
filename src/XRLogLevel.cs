namespace AlraLio.DeviceServices
{
  /// <summary>
  /// Levels of the native log, from most to least severe.
  /// </summary>
  public enum XRLogLevel
  {
    Error = 0,
    Info = 1,
    Debug = 2
  }
}
