using System;
using System.Runtime.InteropServices;

namespace AlraLio.DeviceServices
{
  /// <summary>
  /// Called with each response of a device an observer is registered for.
  /// </summary>
  [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
  public delegate void XRDeviceCenterCommandResponseCallback(IntPtr observer, IntPtr response);
}
