using System;
using System.Threading;

namespace IXVEVO.Sda.Common
{
    public interface IWmiPrinterList
    {
        event EventHandler<UsbPrinterEventArgs> PrinterChange;

        CancellationTokenSource CancellationTokenSource { get; set; }

        void EnumeratePrinters();
    }
}
