using System;

namespace IXVEVO.Sda.Common
{
    /// <summary>
    /// A printer found on a USB or DOT4 port.
    /// </summary>
    public class UsbPrinterEventArgs : EventArgs
    {
        public string PortName { get; set; }

        public string QueueName { get; set; }
    }
}
