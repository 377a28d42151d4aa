/*
 * Tests measuring, reading colours, inspecting a response and resending commands through the
 * shared center. Each test finds the devices first. StandIn.Answer then registers a response
 * observer, runs the send action, runs the loop once and requires exactly one response. The
 * samples that are measured come from an environment value set by SetSample before the center is
 * made.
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
  /// Jobs 6, 7, 9 and 10: measuring, reading colours, responses and sending commands.
  /// </summary>
  public class CommandTests
  {
    /// <summary>
    /// Holds two samples split by ';', each a colour space followed by its values; the first
    /// becomes measurement 0 and the second measurement 1.
    /// </summary>
    private const string TwoColours = "Lab 52.1 -3.4 18.0;Reflectance 0.10 0.12 0.15";

    [Fact]
    public void MeasuresTheSamplesUnderEachDevice()
    {
      StandIn.SetSample(TwoColours);
      using (var center = new XRDeviceCenterWrapper())
      {
        foreach (var device in StandIn.FindDevices(center))
        {
          // Captured inside the send action, so the receipt can be checked after the answer has
          // arrived.
          IXRReceiptWrapper receipt = null;
          var response = StandIn.Answer(center, device, () => receipt = device.SendMeasureCommand());
          Assert.NotNull(receipt.Ticket.StringValue);
          using (var set = response.CopyMeasurementSetWrapper())
          {
            Assert.Equal(2, set.NumberOfMeasurements);
            Assert.Equal(new[] { 52.1, -3.4, 18.0 }, set.GetMeasurement(0).NumericValues);
            Assert.Equal("Reflectance", set.GetMeasurement(1).ColorSpace);
          }
          // Setting an attribute answers without a measurement set, so the copy is null.
          var withoutSet = StandIn.Answer(center, device, () => device.SendSetAttributeCommand("Exposure", "1"));
          Assert.Null(withoutSet.CopyMeasurementSetWrapper());
        }
      }
    }

    [Fact]
    public void ReadsAColour()
    {
      StandIn.SetSample(TwoColours);
      using (var center = new XRDeviceCenterWrapper())
      {
        var device = StandIn.FindDevices(center)[0];
        // Sends three commands in one pass; the attributes set here are then carried by each later
        // measurement.
        StandIn.Responses(center, device, () =>
        {
          device.SendSetAttributeCommand("DeviceFileID", "file-7");
          device.SendSetAttributeCommand("TextTag", "swatch");
          device.SendSetAttributeCommand("AudioFileName", "note.wav");
        });
        // Taken before measuring; the timestamp check allows 60 seconds on either side.
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        using (var set = StandIn.Answer(center, device, () => device.SendMeasureCommand()).CopyMeasurementSetWrapper())
        {
          var lab = set.GetMeasurement(0);
          var reflectance = set.GetMeasurement(1);
          Assert.Equal("Lab", lab.ColorSpace);
          Assert.Empty(lab.SpectralRanges);
          Assert.Equal(new[] { 0.10, 0.12, 0.15 }, reflectance.NumericValues);
          Assert.Equal(new[] { 400, 420, 10 }, reflectance.SpectralRanges);
          Assert.Equal("D50", reflectance.IlluminantName);
          Assert.Equal("2", reflectance.Observer);
          Assert.Equal("file-7", reflectance.DeviceFileId);
          Assert.Equal("swatch", reflectance.TextTag);
          Assert.Equal("note.wav", reflectance.AudioFileName);
          // Colours in one set take consecutive ids.
          Assert.Equal(int.Parse(lab.ColorId) + 1, int.Parse(reflectance.ColorId));
          Assert.InRange(reflectance.MeasurementDateSecondsSince1970.Value, now - 60, now + 60);
        }
      }
    }

    [Fact]
    public void InspectsAResponse()
    {
      using (var center = new XRDeviceCenterWrapper())
      {
        var device = StandIn.FindDevices(center)[1];
        var response = StandIn.Answer(center, device, () => device.SendGetSupportedCommandsCommand());
        Assert.True(response.IsSuccess);
        Assert.Equal(XRError.NoError, response.ErrorCode);
        // The string joins the number and, in brackets, the enum name; an unnamed code repeats the
        // number, as in "2 (2)".
        Assert.Equal("0 (NoError)", response.ErrorCodeString);
        Assert.Contains("GetSupportedCommands", response.Command.DebugDescription);
        // The data is read as an array of strings by wrapping its pointer without taking
        // ownership.
        using (var names = new XRArrayWrapper(response.Data.Pointer, false))
        {
          Assert.Equal(new[] { "Calibrate", "SetMode", "SetAttribute", "GetSupportedCommands", "Measure" }, names.StringValues);
        }
      }
    }

    [Fact]
    public void SendsACommandAgainAndWithACallback()
    {
      using (var center = new XRDeviceCenterWrapper())
      {
        var device = StandIn.FindDevices(center)[0];
        var first = device.CurrentModeName;
        var other = device.Modes.First(mode => mode != first);
        // The response is kept so that its Command can be sent again later.
        var setMode = StandIn.Answer(center, device, () => device.CurrentModeName = other);
        StandIn.Answer(center, device, () => device.CurrentModeName = first);
        // Resending the stored command switches back to the other mode, which shows that the
        // command carries the mode.
        StandIn.Answer(center, device, () => device.SendCommand(setMode.Command));
        Assert.Equal(other, device.CurrentModeName);

        var answers = new List<IXRDeviceCommandResponseWrapper>();
        // Finds the list through userData, which userDataHandle pins, and wraps each response it
        // is given.
        XRDeviceCommandResponseCallback callback = (response, userData) =>
          ((List<IXRDeviceCommandResponseWrapper>)GCHandle.FromIntPtr(userData).Target).Add(
            new XRDeviceCommandResponseWrapper(response, false));
        var userDataHandle = GCHandle.Alloc(answers);
        device.SendCommandWithCallback(setMode.Command, callback, userDataHandle, 5);
        center.RunLoopOnce();
        // With the short timeout and the sleep that follows, this answer comes back with a nonzero
        // code; both answers are delivered by RunLoopOnce.
        device.SendCommandWithCallback(setMode.Command, callback, userDataHandle, 0.01);
        Thread.Sleep(100);
        center.RunLoopOnce();
        Assert.True(answers[0].IsSuccess);
        Assert.NotEqual(0, (int)answers[1].ErrorCode);
        Assert.Equal(2, answers.Count);
        userDataHandle.Free();
        // Keeps the delegate reachable until the native library can no longer call it.
        GC.KeepAlive(callback);
      }
    }
  }
}
