namespace AlraLio.DeviceServices
{
  /// <summary>
  /// Codes of a command response; other codes have no name and come back as bare numbers.
  /// </summary>
  public enum XRError
  {
    NoError = 0,
    DeviceCannotCalibrateOnButtonPress = 1
  }
}
