namespace AlraLio.DeviceServices
{
  /// <summary>
  /// Whether a device is calibrated.
  /// </summary>
  public enum XRCalibrationStatus
  {
    NotCalibrated = 0,
    Calibrated = 1
  }
}
