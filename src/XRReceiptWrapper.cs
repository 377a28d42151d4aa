/*
 * Wraps a native receipt returned by the device send methods and caches its ticket as a string
 * wrapper, fetched from native code on first access.
 */
using System;
using System.Runtime.InteropServices;

namespace AlraLio.DeviceServices
{
  public class XRReceiptWrapper : XRBase, IXRReceiptWrapper
  {
    private IXRStringWrapper _ticket;

    [DllImport(AlraLioDeviceDllName)]
    private static extern IntPtr XRReceiptGetTicket(IntPtr receiptPointer);

    public XRReceiptWrapper(IntPtr pointer, bool releasePointerOnDispose) : base(pointer, releasePointerOnDispose)
    {
    }

    public IXRStringWrapper Ticket
    {
      get { return _ticket ?? (_ticket = new XRStringWrapper(XRReceiptGetTicket(Pointer))); }
    }
  }
}
