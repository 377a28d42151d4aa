namespace AlraLio.DeviceServices
{
  /// <summary>
  /// The receipt for a command sent to a device.
  /// </summary>
  public interface IXRReceiptWrapper : IXRBase
  {
    IXRStringWrapper Ticket { get; }
  }
}
