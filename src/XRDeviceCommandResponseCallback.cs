using System;
using System.Runtime.InteropServices;

namespace AlraLio.DeviceServices
{
  /// <summary>
  /// Called with the response to a command sent with a callback, and its user data.
  /// </summary>
  [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
  public delegate void XRDeviceCommandResponseCallback(IntPtr response, IntPtr userData);
}
