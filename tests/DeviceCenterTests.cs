/*
 * Tests the center's observers. Devices can be observed all at once or by name, and a second
 * registration of the same handle and name throws. Removing an observer through a disposed center
 * leaves the live center's observers in place. Responses are delivered either inside the run loop
 * on the calling thread or on another thread. Each test pins its list in a GCHandle as the
 * observer and keeps the delegates alive until they are removed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Xunit;

namespace AlraLio.DeviceServices.Tests
{
  /// <summary>
  /// Jobs 1 and 8: device and command response observers, and the run loop.
  /// </summary>
  public class DeviceCenterTests
  {
    [Fact]
    public void DiscoversEveryDeviceOrOneByName()
    {
      using (var center = new XRDeviceCenterWrapper())
      {
        center.RegisterSource("tests");
        // With a null name, both devices are delivered, in this order.
        Assert.Equal(new[] { "Spectro-A", "Colorimeter-B" }, StandIn.FindDevices(center).Select(device => device.Name));

        var found = new List<string>();
        XRDeviceCenterDeviceCallback callback = (observer, device) =>
        {
          found.Add(new XRDeviceWrapper(device, false).Name);
          // RunLoop blocks until StopRunLoop, so stopping from the callback ends it once the named
          // device has been delivered.
          center.StopRunLoop();
        };
        var handle = GCHandle.Alloc(found);
        center.AddDeviceObserver(handle, "Colorimeter-B", callback);
        // The same handle and name a second time throw, and the message names the device.
        var twice = Assert.Throws<ApplicationException>(() => center.AddDeviceObserver(handle, "Colorimeter-B", callback));
        Assert.Contains("Colorimeter-B", twice.Message);
        center.RunLoop();
        Assert.Equal(new[] { "Colorimeter-B" }, found);

        // One handle may observe under null and under a name at once, and each registration is
        // removed separately.
        center.AddDeviceObserver(handle, null, callback);
        center.RemoveDeviceObserver(handle, null);
        center.RemoveDeviceObserver(handle, "Colorimeter-B");
        // With both observers removed, the loop delivers nothing, so found keeps its single entry.
        center.RunLoopOnce();
        Assert.Single(found);
        handle.Free();
        GC.KeepAlive(callback);
      }
    }

    [Fact]
    public void RemovingAfterTheCenterIsDisposedDoesNothing()
    {
      var disposed = new XRDeviceCenterWrapper();
      disposed.Dispose();
      using (var center = new XRDeviceCenterWrapper())
      {
        var device = StandIn.FindDevices(center)[0];
        var delivered = new List<IntPtr>();
        XRDeviceCenterDeviceCallback deviceCallback = (observer, pointer) => delivered.Add(pointer);
        XRDeviceCenterCommandResponseCallback responseCallback = (observer, pointer) => delivered.Add(pointer);
        var handle = GCHandle.Alloc(delivered);
        center.AddDeviceObserver(handle, null, deviceCallback);
        center.AddCommandResponseObserver(handle, device.Name, responseCallback, false);
        // These removals go through the disposed center and leave both registrations on the live
        // center working.
        disposed.RemoveDeviceObserver(handle, null);
        disposed.RemoveCommandResponseObserver(handle, device.Name);
        device.SendMeasureCommand();
        center.RunLoopOnce();
        center.RemoveDeviceObserver(handle, null);
        center.RemoveCommandResponseObserver(handle, device.Name);
        // Both devices and the response.
        Assert.Equal(3, delivered.Count);
        handle.Free();
        GC.KeepAlive(deviceCallback);
        GC.KeepAlive(responseCallback);
      }
    }

    [Fact]
    public void DeliversResponsesInTheRunLoopOrInTheBackground()
    {
      using (var center = new XRDeviceCenterWrapper())
      {
        var device = StandIn.FindDevices(center)[0];
        var inLoop = new List<int>();
        var inBackground = new List<int>();
        var arrived = new ManualResetEventSlim();
        XRDeviceCenterCommandResponseCallback loopCallback =
          (observer, response) => inLoop.Add(Environment.CurrentManagedThreadId);
        XRDeviceCenterCommandResponseCallback backgroundCallback = (observer, response) =>
        {
          inBackground.Add(Environment.CurrentManagedThreadId);
          arrived.Set();
        };
        var loopHandle = GCHandle.Alloc(inLoop);
        var backgroundHandle = GCHandle.Alloc(inBackground);
        // The false observer is called inside RunLoopOnce; the true one is called on another
        // thread, so the test waits on arrived.
        center.AddCommandResponseObserver(loopHandle, device.Name, loopCallback, false);
        center.AddCommandResponseObserver(backgroundHandle, device.Name, backgroundCallback, true);
        var twice = Assert.Throws<ApplicationException>(
          () => center.AddCommandResponseObserver(loopHandle, device.Name, loopCallback, false));
        Assert.Contains(device.Name, twice.Message);

        device.SendMeasureCommand();
        center.RunLoopOnce();
        // Waits up to 5000 ms for the delivery on the other thread.
        Assert.True(arrived.Wait(5000));
        Assert.Equal(new[] { Environment.CurrentManagedThreadId }, inLoop);
        Assert.NotEqual(Environment.CurrentManagedThreadId, Assert.Single(inBackground));

        center.RemoveCommandResponseObserver(loopHandle, device.Name);
        center.RemoveCommandResponseObserver(backgroundHandle, device.Name);
        // After removal, a further measurement no longer reaches the loop callback, so inLoop
        // stays at one entry.
        device.SendMeasureCommand();
        center.RunLoopOnce();
        Assert.Single(inLoop);
        loopHandle.Free();
        backgroundHandle.Free();
        GC.KeepAlive(loopCallback);
        GC.KeepAlive(backgroundCallback);
      }
    }
  }
}
