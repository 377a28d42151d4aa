/*
 * Static pass-through to the native library's logging settings: an output file name and a level.
 */
using System;
using System.Runtime.InteropServices;

namespace AlraLio.DeviceServices
{
  /// <summary>
  /// xr_logging
  /// </summary>
  public static class XRLogWrapper
  {
    private const string DllName = XRBase.AlraLioDeviceDllName;

    [DllImport(DllName)]
    private static extern void XRLogSetOutputFile(IntPtr cStringPointerFilename);

    [DllImport(DllName)]
    private static extern void XRLogSetLevel(XRLogLevel level);

    public static void SetOutputFile(string fileName)
    {
      // The name is copied into unmanaged memory as a null-terminated ANSI string and freed right
      // after the call, so native code can use the pointer only during that call.
      var cStringFileName = Marshal.StringToHGlobalAnsi(fileName);
      XRLogSetOutputFile(cStringFileName);
      Marshal.FreeHGlobal(cStringFileName);
    }

    public static void SetLevel(XRLogLevel level)
    {
      XRLogSetLevel(level);
    }
  }
}
