using System;
using System.Runtime.InteropServices;

namespace AlraLio.DeviceServices
{
  /// <summary>
  /// Wraps a native array of strings, read as text or as numbers.
  /// </summary>
  public class XRArrayWrapper : XRBase
  {
    [DllImport(AlraLioDeviceDllName)]
    private static extern int XRArrayGetCount(IntPtr arrayPointer);

    [DllImport(AlraLioDeviceDllName)]
    private static extern IntPtr XRArrayGetItemAtIndex(IntPtr arrayPointer, int index);

    public XRArrayWrapper(IntPtr pointer, bool releasePointerOnDispose) : base(pointer, releasePointerOnDispose)
    {
    }

    public string[] StringValues
    {
      get { return ReadItems(item => item.StringValue); }
    }

    public double[] DoubleValues
    {
      get { return ReadItems(item => item.DoubleValue.GetValueOrDefault()); }
    }

    public int[] IntValues
    {
      get { return ReadItems(item => item.IntValue.GetValueOrDefault()); }
    }

    /// <summary>
    /// The items are not copies, so each is wrapped with the one-argument constructor.
    /// </summary>
    private T[] ReadItems<T>(Func<XRStringWrapper, T> read)
    {
      var values = new T[XRArrayGetCount(Pointer)];
      for (var i = 0; i < values.Length; i++)
      {
        using (var item = new XRStringWrapper(XRArrayGetItemAtIndex(Pointer, i)))
        {
          values[i] = read(item);
        }
      }
      return values;
    }
  }
}
