namespace AlraLio.DeviceServices
{
  /// <summary>
  /// A native string, read as text or as a number.
  /// </summary>
  public interface IXRStringWrapper : IXRBase
  {
    string StringValue { get; }

    double? DoubleValue { get; }

    int? IntValue { get; }
  }
}
