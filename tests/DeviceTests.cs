/*
 * Tests reading a device and the commands that change it. Setters and Calibrate only send a
 * command: inside the send action the old value still reads back, and the new value appears once
 * StandIn.Answer has run the loop and delivered the device's response. A device without its own
 * display name or model reads its name in their place.
 */
using System.Linq;
using Xunit;

namespace AlraLio.DeviceServices.Tests
{
  /// <summary>
  /// Jobs 2 to 5: reading a device, setting an attribute, modes and calibration.
  /// </summary>
  public class DeviceTests
  {
    [Fact]
    public void ReadsIdentityAndStateFallingBackToTheName()
    {
      using (var center = new XRDeviceCenterWrapper())
      {
        var devices = StandIn.FindDevices(center);
        var spectro = devices[0];
        // ToString gives the device name.
        Assert.Equal("Spectro-A", spectro.ToString());
        Assert.Equal("Stand-in Spectro A", spectro.DisplayName);
        Assert.Equal("SSA-100", spectro.ModelNumber);
        Assert.Equal("SA-1001", spectro.SerialNumber);
        Assert.Equal("5A17C0DE", spectro.ChipId);
        Assert.Equal("2.4.1", spectro.FirmwareVersionDescription);
        Assert.Equal("1.0.3", spectro.BootloaderVersionDescription);
        Assert.True(spectro.IsAvailable && spectro.IsEnabled && spectro.IsConnected);

        var colorimeter = devices[1];
        // The second device has no display name or model, so both fall back to its name.
        Assert.Equal("Colorimeter-B", colorimeter.DisplayName);
        Assert.Equal("Colorimeter-B", colorimeter.ModelNumber);
        Assert.Equal("SB-2002", colorimeter.SerialNumber);
      }
    }

    [Fact]
    public void SetsAnAttributeOnceTheDeviceAnswers()
    {
      using (var center = new XRDeviceCenterWrapper())
      {
        var device = StandIn.FindDevices(center)[0];
        IXRReceiptWrapper receipt = null;
        StandIn.Answer(center, device, () =>
        {
          receipt = device.SendSetAttributeCommand("Gain", "42");
          // Before the answer is delivered, the attribute is still unset.
          Assert.Null(device.GetAttributeStringValue("Gain"));
        });
        // The receipt's value parses as an integer.
        Assert.NotNull(receipt.Ticket.IntValue);
        Assert.Equal("42", device.GetAttributeStringValue("Gain"));
        Assert.Equal(42, device.GetAttributeIntValue("Gain"));
        Assert.Equal(42.0, device.GetAttributeDoubleValue("Gain"));

        Assert.Null(device.GetAttributeIntValue("NoSuchAttribute"));
        Assert.Null(device.GetAttributeDoubleValue("NoSuchAttribute"));
        Assert.Null(device.GetAttributeIntValue("Firmware"));
        Assert.Null(device.GetAttributeDoubleValue("Firmware"));
      }
    }

    [Fact]
    public void SetsAModeWhenTheDeviceAnswersAndRefusesOneItLacks()
    {
      using (var center = new XRDeviceCenterWrapper())
      {
        var device = StandIn.FindDevices(center)[0];
        Assert.Equal(new[] { "Reflective", "Emissive", "Ambient" }, device.Modes);
        var before = device.CurrentModeName;
        // Picks any mode other than the current one.
        var next = device.Modes.First(mode => mode != before);
        var answer = StandIn.Answer(center, device, () =>
        {
          device.CurrentModeName = next;
          Assert.Equal(before, device.CurrentModeName);
        });
        Assert.True(answer.IsSuccess);
        Assert.Equal(next, device.CurrentModeName);

        // A mode that is not in Modes is refused with code 2, which has no name, and the current
        // mode stays unchanged.
        var refused = StandIn.Answer(center, device, () => device.CurrentModeName = "Transmissive");
        Assert.False(refused.IsSuccess);
        Assert.Equal("2 (2)", refused.ErrorCodeString);
        Assert.Equal(next, device.CurrentModeName);
      }
    }

    [Fact]
    public void CalibratesOrAnswersThatItCannotOnButtonPress()
    {
      using (var center = new XRDeviceCenterWrapper())
      {
        var devices = StandIn.FindDevices(center);
        var spectro = devices[0];
        var calibrated = StandIn.Answer(center, spectro, () =>
        {
          spectro.Calibrate();
          // The status changes only when the answer is delivered.
          Assert.Equal(XRCalibrationStatus.NotCalibrated, spectro.CalibrationStatus);
        });
        Assert.False(calibrated.DeviceCantCalibrateOnButtonPress);
        Assert.Equal(XRCalibrationStatus.Calibrated, spectro.CalibrationStatus);

        var colorimeter = devices[1];
        // The second device answers that it cannot calibrate on a button press, and it stays
        // uncalibrated.
        Assert.True(StandIn.Answer(center, colorimeter, colorimeter.Calibrate).DeviceCantCalibrateOnButtonPress);
        Assert.Equal(XRCalibrationStatus.NotCalibrated, colorimeter.CalibrationStatus);
      }
    }
  }
}
