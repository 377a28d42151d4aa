namespace AlraLio.DeviceServices
{
  /// <summary>
  /// A device's answer to a command: its code, the command, and a measurement set or data.
  /// </summary>
  public interface IXRDeviceCommandResponseWrapper : IXRBase
  {
    IXRDeviceCommandWrapper Command { get; }

    XRError? ErrorCode { get; }

    string ErrorCodeString { get; }

    bool IsSuccess { get; }

    bool DeviceCantCalibrateOnButtonPress { get; }

    IXRMeasurementSetWrapper CopyMeasurementSetWrapper();

    IXRDataWrapper Data { get; }
  }
}
