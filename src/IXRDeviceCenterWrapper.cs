using System.Runtime.InteropServices;

namespace AlraLio.DeviceServices
{
  /// <summary>
  /// The shared device center: observers for devices and command responses, and the run loop that
  /// delivers to them.
  /// </summary>
  public interface IXRDeviceCenterWrapper : IXRBase
  {
    void RegisterSource(string sourceName);

    void AddDeviceObserver(GCHandle observer, string observedDeviceName, XRDeviceCenterDeviceCallback callback);

    void RemoveDeviceObserver(GCHandle observer, string observedDeviceName);

    void AddCommandResponseObserver(GCHandle observer, string observedDeviceName,
      XRDeviceCenterCommandResponseCallback callback, bool receiveInBackground);

    void RemoveCommandResponseObserver(GCHandle observer, string observedDeviceName);

    void RunLoop();

    void StopRunLoop();

    void RunLoopOnce();
  }
}
