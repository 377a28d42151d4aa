/*
 * Declares one measured colour taken from a set: its colour space and values, spectral range,
 * illuminant and observer, tags and time.
 */
namespace AlraLio.DeviceServices
{
  /// <summary>
  /// One colour measurement.
  /// </summary>
  public interface IXRMeasurementColorWrapper : IXRBase
  {
    string ColorSpace { get; }

    double[] NumericValues { get; }

    int[] SpectralRanges { get; }

    string IlluminantName { get; }

    string Observer { get; }

    string DeviceFileId { get; }

    string ColorId { get; }

    string AudioFileName { get; }

    string TextTag { get; }

    double? MeasurementDateSecondsSince1970 { get; }
  }
}
