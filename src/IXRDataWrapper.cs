namespace AlraLio.DeviceServices
{
  /// <summary>
  /// The data a response carries.
  /// </summary>
  public interface IXRDataWrapper : IXRBase
  {
  }
}
