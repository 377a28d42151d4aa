namespace AlraLio.DeviceServices
{
  /// <summary>
  /// A set of colour measurements read by index.
  /// </summary>
  public interface IXRMeasurementSetWrapper : IXRBase
  {
    int NumberOfMeasurements { get; }

    IXRMeasurementColorWrapper GetMeasurement(int index);
  }
}
