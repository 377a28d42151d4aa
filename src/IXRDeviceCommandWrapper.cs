namespace AlraLio.DeviceServices
{
  /// <summary>
  /// A command for a device, as taken from a response.
  /// </summary>
  public interface IXRDeviceCommandWrapper : IXRBase
  {
  }
}
