using System;

namespace AlraLio.DeviceServices
{
  /// <summary>
  /// Wraps the data a response carries.
  /// </summary>
  public class XRDataWrapper : XRBase, IXRDataWrapper
  {
    public XRDataWrapper(IntPtr pointer, bool releasePointerOnDispose) : base(pointer, releasePointerOnDispose)
    {
    }
  }
}
