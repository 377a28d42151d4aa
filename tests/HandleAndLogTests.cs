/*
 * Tests the native log, which is written to a temporary file at the level that is set, and the
 * retain counts of wrappers. A wrapper made over an existing pointer without ownership retains
 * that pointer and releases the retain on dispose. A copy handed out by the library is released
 * once more. Counts are parsed from DebugDescription.
 */
using System.IO;
using System.Runtime.InteropServices;
using Xunit;

namespace AlraLio.DeviceServices.Tests
{
  /// <summary>
  /// Jobs 11 and 12: the native log, and the handles' retain, release, equality and description.
  /// </summary>
  public class HandleAndLogTests
  {
    [Fact]
    public void WritesTheLogLinesAtTheLevelSetOrMoreSevere()
    {
      var path = Path.GetTempFileName();
      XRLogWrapper.SetOutputFile(path);
      // At Info, info lines are written and debug lines are not; switching to Debug adds them.
      XRLogWrapper.SetLevel(XRLogLevel.Info);
      using (var center = new XRDeviceCenterWrapper())
      {
        var device = StandIn.FindDevices(center)[0];
        center.RegisterSource("log test");
        StandIn.Answer(center, device, () => device.SendMeasureCommand());
        Assert.Contains("INFO source registered: log test", File.ReadAllLines(path));
        Assert.DoesNotContain(File.ReadAllLines(path), line => line.StartsWith("DEBUG"));

        XRLogWrapper.SetLevel(XRLogLevel.Debug);
        StandIn.Answer(center, device, () => device.SendMeasureCommand());
        Assert.Contains(File.ReadAllLines(path), line => line.StartsWith("DEBUG Measure sent to Spectro-A"));
        // Restored so that later tests log at Info.
        XRLogWrapper.SetLevel(XRLogLevel.Info);
      }
    }

    [Fact]
    public void RetainsAndReleasesWhatItWraps()
    {
      using (var center = new XRDeviceCenterWrapper())
      {
        var device = StandIn.FindDevices(center)[0];
        var set = StandIn.Answer(center, device, () => device.SendMeasureCommand()).CopyMeasurementSetWrapper();
        using (var view = new XRMeasurementSetWrapper(set.Pointer, false))
        {
          // Two wrappers of one pointer are equal and have equal hash codes.
          Assert.Equal(set, view);
          Assert.Equal(set.GetHashCode(), view.GetHashCode());
          Assert.Contains("measurement set", view.DebugDescription);
          var count = StandIn.RetainCount(view);
          using (new XRMeasurementSetWrapper(set.Pointer, false))
          {
            Assert.Equal(count + 1, StandIn.RetainCount(view));
          }
          Assert.Equal(count, StandIn.RetainCount(view));
          // The copy the library handed over is released once more.
          set.Dispose();
          // Two below count: the set's own retain and the copy's.
          Assert.Equal(count - 2, StandIn.RetainCount(view));
        }

        var output = Path.GetTempFileName();
        using (var file = File.OpenWrite(output))
        {
          // Saves standard output, points descriptor 1 at the file so the native DebugToConsole
          // writes there, then restores it.
          var standardOutput = dup(1);
          dup2((int)file.SafeFileHandle.DangerousGetHandle(), 1);
          ((XRBase)device).DebugToConsole();
          dup2(standardOutput, 1);
          close(standardOutput);
        }
        Assert.Contains("name Spectro-A, serial number SA-1001", File.ReadAllText(output));
      }
    }

    [DllImport("libc")]
    private static extern int dup(int fd);

    [DllImport("libc")]
    private static extern int dup2(int fd, int fd2);

    [DllImport("libc")]
    private static extern int close(int fd);
  }
}
