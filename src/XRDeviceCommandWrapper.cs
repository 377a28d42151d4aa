using System;

namespace AlraLio.DeviceServices
{
  /// <summary>
  /// Wraps a command for a device.
  /// </summary>
  public class XRDeviceCommandWrapper : XRBase, IXRDeviceCommandWrapper
  {
    public XRDeviceCommandWrapper(IntPtr pointer, bool releasePointerOnDispose) : base(pointer, releasePointerOnDispose)
    {
    }
  }
}
