/*
 * Enumerates the system's printers through WMI Win32_Printer and raises PrinterChange with port
 * and queue name for each printer that is on a port starting with USB or DOT4, is not marked
 * WorkOffline, and has a PrintQueue PnP entity whose manufacturer matches one of three names.
 * Cancellation is checked once before each printer through the optional CancellationTokenSource.
 * Any exception, including one from the per-printer PnP lookup or from a handler, is logged at
 * Error level and ends the enumeration. Defining CODE_ANALYSIS keeps the SuppressMessage
 * attributes below in the build.
 */
#define CODE_ANALYSIS

using System;
using System.Diagnostics.CodeAnalysis;
using System.Management;
using System.Threading;

namespace IXVEVO.Sda.Common
{
    /// <summary>
    /// Encapsulates logic that manages enumeration of printers attached to the device generically.
    /// </summary>
    public class WmiPrinterList : IWmiPrinterList
    {
        /// <summary>
        /// Initializes a new instance of the WmiPrinterList class.
        /// </summary>
        public WmiPrinterList() {}

        /// <summary>
        /// Gets or sets the event raised by the enumerator when it finds a printer.
        /// </summary>
        public event EventHandler<UsbPrinterEventArgs> PrinterChange = (c, e) => { };

        /// <summary>
        /// Gets or sets the token used to cancel enumerating printers.
        /// </summary>
        public CancellationTokenSource CancellationTokenSource { get; set; }

        /// <summary>
        /// Enumerate all printers registered with the system.
        /// </summary>
        [SuppressMessage("Microsoft.Naming", "CA2204:Literals should be spelled correctly", MessageId = "WmiPrinterList")]
        [SuppressMessage("Microsoft.Globalization", "CA1303:Do not pass literals as localized parameters", MessageId = "IXVEVO.Sda.Common.Tracer.Info(System.String,System.Exception)")]
        [SuppressMessage("Microsoft.Globalization", "CA1303:Do not pass literals as localized parameters", MessageId = "IXVEVO.Sda.Common.Tracer.Trace(System.String)")]
        [SuppressMessage("Microsoft.Globalization", "CA1303:Do not pass literals as localized parameters", MessageId = "IXVEVO.Sda.Common.Tracer.Info(System.String)")]
        [SuppressMessage("Microsoft.Globalization", "CA1305:SpecifyIFormatProvider", MessageId = "System.String.Format(System.String,System.Object,System.Object)")]
        [SuppressMessage("Microsoft.Globalization", "CA1303:Do not pass literals as localized parameters", MessageId = "IXVEVO.Sda.Common.Tracer.Debug(System.String)")]
        [SuppressMessage("Microsoft.Naming", "CA2204:Literals should be spelled correctly", MessageId = "PrinterChange")]
        [SuppressMessage("Microsoft.Globalization", "CA1303:Do not pass literals as localized parameters", MessageId = "IXVEVO.Sda.Common.Tracer<IXVEVO.Sda.Common.WmiPrinterList>.Info(System.String,System.Exception)")]
        [SuppressMessage("Microsoft.Globalization", "CA1305:SpecifyIFormatProvider", MessageId = "System.String.Format(System.String,System.Object)")]
        [SuppressMessage("Microsoft.Naming", "CA2204:Literals should be spelled correctly", MessageId = "EnumeratePrinters")]
        [SuppressMessage("Microsoft.Globalization", "CA1303:Do not pass literals as localized parameters", MessageId = "IXVEVO.Sda.Common.Tracer<IXVEVO.Sda.Common.WmiPrinterList>.Trace(System.String)")]
        public void EnumeratePrinters()
        {
            Logger.Log(Tracer.LoggerLevel.Trace, "WmiPrintList.EnumeratePrinters", "Enumerating devices connected via USB", null);
            try
            {
                var scope = new ManagementScope(@"root\default");
                scope.Connect();

                using (var wmiSearcher = new ManagementObjectSearcher("Select * from win32_printer"))
                {
                    foreach (var device in wmiSearcher.Get())
                    {
                        // A null source means the enumeration cannot be cancelled.
                        if (CancellationTokenSource != null)
                        {
                            // The check runs only between printers, so a printer already being
                            // processed still completes and may raise the event.
                            if (CancellationTokenSource.Token.IsCancellationRequested)
                            {
                                break;
                            }
                        }

                        // Defaults stand when a property is absent; an 'as string' cast can leave
                        // port or queue null, which the null check below and the null handling in
                        // IsHPDevice cover.
                        var port = string.Empty;
                        var queue = string.Empty;
                        var offline = false;
                        foreach (var property in device.Properties)
                        {
                            if (property.Name.Equals("PortName"))
                            {
                                port = property.Value as string;
                            }
                            else if (property.Name.Equals("Name"))
                            {
                                queue = property.Value as string;
                            }
                            else if (property.Name.Equals("WorkOffline"))
                            {
                                // Unboxing throws if the value is null or not a bool, and the
                                // catch then stops the whole enumeration.
                                offline = (bool)property.Value;
                            }
                        }

                        if (port != null)
                        {
                            // Case-insensitive prefix test: "USB001", "usb002" and "DOT4_001"
                            // pass, while "LPT1:" or a network port is skipped.
                            if (port.StartsWith("USB", StringComparison.OrdinalIgnoreCase) ||
                                port.StartsWith("DOT4", StringComparison.OrdinalIgnoreCase))
                            {
                                if (IsHPDevice(queue) && !offline)
                                {
                                    Logger.Log(Tracer.LoggerLevel.Debug, "WmiPrintList.EnumeratePrinters", string.Format("Found USB connected device, port={0}, model={1}, online={2}", port, queue, offline), null);
                                    // Handlers run synchronously on this thread before the next
                                    // printer is read.
                                    PrinterChange(this, new UsbPrinterEventArgs { PortName = port, QueueName = queue });
                                }
                            }
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                Logger.Log(Tracer.LoggerLevel.Error, "WmiPrintList.EnumeratePrinters", "Caught exception enumerating printers. Type=[" + ex.GetType().Name + "]. Message=[" + ex.Message + "]", null);
            }
        }

        /// <summary>
        /// Static, so every instance logs through the same tracer.
        /// </summary>
        private static readonly Tracer Logger = new Tracer("WmiPrinterList");

        /// <summary>
        /// Returns true as soon as one PrintQueue PnP entity with exactly this name reports a
        /// matching manufacturer; returns false for no entities, missing or empty manufacturers, or
        /// no match.
        /// </summary>
        private bool IsHPDevice(string name)
        {
            var scope = new ManagementScope(@"root\default");
            scope.Connect();

            // Backslashes are doubled before quotes are escaped so the backslash added before a
            // quote is not doubled again; for example a"b\c becomes a\"b\\c inside the WQL string
            // literal. A null name becomes an empty string.
            var escapedName = (name ?? string.Empty).Replace("\\", "\\\\").Replace("\"", "\\\"");
            using (var wmiSearcher = new ManagementObjectSearcher($"SELECT * FROM Win32_PnPEntity WHERE Name=\"{escapedName}\" AND PnPClass=\"PrintQueue\""))
            {
                using var collection = wmiSearcher.Get();
                // No matching entity means the printer is not reported.
                if (collection?.Count == 0)
                {
                    Logger.Log(Tracer.LoggerLevel.Info, "WmiPrintList.EnumeratePrinters", $"No PnP entities found with name={name}", null);
                    return false;
                }

                // Picks the singular word only for a count of one, so 1 gives "1 PnP entity" and 3
                // gives "3 PnP entities".
                Logger.Log(Tracer.LoggerLevel.Info, "WmiPrintList.EnumeratePrinters", $"Found {collection.Count} PnP {((collection.Count == 1) ? "entity" : "entities")} with name={name}", null);

                foreach (var pnp in collection)
                {
                    var manufacturer = pnp?.Properties["Manufacturer"]?.Value as string;

                    if (!string.IsNullOrEmpty(manufacturer))
                    {
                        Logger.Log(Tracer.LoggerLevel.Info, "WmiPrintList.EnumeratePrinters", $"PnP entity has manufacturer={manufacturer}", null);
                        // Compares whole strings, ignoring case, so "ixvevo inc." matches but
                        // "IXVEVO Inc" without the period or "IXVEVO Corp" does not.
                        if (manufacturer.Equals("IXVEVO", StringComparison.InvariantCultureIgnoreCase) ||
                            manufacturer.Equals("IXVEVO Inc.", StringComparison.InvariantCultureIgnoreCase) ||
                            manufacturer.Equals("MellaDor", StringComparison.InvariantCultureIgnoreCase))
                        {
                            return true;
                        }
                    }
                }
                // Reached when every entity lacked a manufacturer or had one outside the three
                // names.
                return false;
            }
        }
    }
}
