using System;

namespace AlraLio.DeviceServices
{
  /// <summary>
  /// A handle into the native library.
  /// </summary>
  public interface IXRBase : IDisposable
  {
    IntPtr Pointer { get; }

    string DebugDescription { get; }
  }
}
