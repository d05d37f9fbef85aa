/*
 * Static facade that routes every printer, port, driver, default-queue and security operation to
 * one pluggable object held in a static property. A caller must assign Implementation before the
 * first call. Until then, each method throws NotImplementedException instead of returning a
 * default. The facade adds no logic of its own: arguments, ref and out parameters and return
 * values pass straight through to the IWindowsPrintersImpl instance. Results, side effects and
 * thread behaviour are therefore whatever that instance provides.
 */
using PrinterInformation;
using JobInformation;
using System.Collections.Generic;
using System;

namespace WindowsPrintersUtils {
  /// <summary>
  /// This attribute makes the platform compatibility analyzer warn at call sites that are not
  /// guarded for Windows. It does not block execution on other systems.
  /// </summary>
  [System.Runtime.Versioning.SupportedOSPlatform("windows")]
  public class WindowsPrinters {
    /// <summary>
    /// One instance is shared by the whole process. Null is the unconfigured state that every
    /// method below rejects, and replacing the value redirects all later calls to the new instance.
    /// </summary>
    public static IWindowsPrintersImpl? Implementation { get; set; }

    /// <summary>
    /// shares is passed by ref, so the implementation may replace the caller's list object and not
    /// only add to it. The caller sees whichever list the implementation leaves behind.
    /// </summary>
    public static List<PrinterDetails> findSharePrinters(List<PrinterDetails> pQs, ref List<string> shares) {
      // Every method begins with this same guard, so a missing setup fails loudly at the first
      // call rather than doing nothing silently.
      if (Implementation == null) throw new NotImplementedException();
      return Implementation.findSharePrinters(pQs, ref shares);
    }

    /// <summary>
    /// The facade supplies false here and always passes onlyUSB explicitly, so the interface's own
    /// default is never used on this path.
    /// </summary>
    public static List<PrinterDetails> findWindowsPrinters(bool onlyUSB = false) {
      if (Implementation == null) throw new NotImplementedException();
      return Implementation.findWindowsPrinters(onlyUSB);
    }

    /// <summary>
    /// Both this method and getDefaultsReplace return the same string-to-string dictionary shape
    /// that setDefaults accepts.
    /// </summary>
    public static Dictionary<string, string> getDefaultQueues() {
      if (Implementation == null) throw new NotImplementedException();
      return Implementation.getDefaultQueues();
    }

    public static Dictionary<string, string> getDefaultsReplace(string oldQueue, string newQueue) {
      if (Implementation == null) throw new NotImplementedException();
      return Implementation.getDefaultsReplace(oldQueue, newQueue);
    }

    public static void setDefaults(Dictionary<string, string> dps) {
      if (Implementation == null) throw new NotImplementedException();
      Implementation.setDefaults(dps);
    }

    public static void reprintPDF(PrinterInformation.QueueInfo queue, JobData jd, string fileName, printJobParameters parms) {
      if (Implementation == null) throw new NotImplementedException();
      Implementation.reprintPDF(queue, jd, fileName, parms);
    }

    public static void reprintXPS(PrinterInformation.QueueInfo queue, string fileName, printJobParameters parms, UPParameters upParms) {
      if (Implementation == null) throw new NotImplementedException();
      Implementation.reprintXPS(queue, fileName, parms, upParms);
    }

    public static string getPrinterSecurity(string name) {
      if (Implementation == null) throw new NotImplementedException();
      return Implementation.getPrinterSecurity(name);
    }

    /// <summary>
    /// A null definedSddl is forwarded unchanged; what null selects is decided by the
    /// implementation.
    /// </summary>
    public static void setPrinterSecurity(string name, string? definedSddl = null) {
      if (Implementation == null) throw new NotImplementedException();
      Implementation.setPrinterSecurity(name, definedSddl);
    }

    /// <summary>
    /// The implementation must assign newDriverName before it returns normally. If the
    /// implementation throws, the caller's variable receives no value from this call.
    /// </summary>
    public static string InstallPrinterDriverFromInfAPI(string infpath, string driverVersion, string driverName, bool overwrite, int timeout, bool driverInStore, out string newDriverName) {
      if (Implementation == null) throw new NotImplementedException();
      return Implementation.InstallPrinterDriverFromInfAPI(infpath, driverVersion,driverName, overwrite, timeout, driverInStore, out newDriverName);
    }

    /// <summary>
    /// The defaults location "" and timeout 300 are applied here and then passed explicitly. The
    /// interface's matching defaults only apply to callers that use the interface directly.
    /// </summary>
    public static int InstallPrinterFromInfPrintUI(string printername, string infpath, string drivername, string url, string? location = "", int timeout = 300) {
      if (Implementation == null) throw new NotImplementedException();
      return Implementation.InstallPrinterFromInfPrintUI(printername, infpath, drivername, url, location, timeout);
    }

    public static bool CreateTCPMonPort(string portName, string ipAddr) {
      if (Implementation == null) throw new NotImplementedException();
      return Implementation.CreateTCPMonPort(portName, ipAddr);
    }

    public static void DeleteTCPMonPort(string portName) {
      if (Implementation == null) throw new NotImplementedException();
      Implementation.DeleteTCPMonPort(portName);
    }

    public static void CleanUpPrinterPorts() {
      if (Implementation == null) throw new NotImplementedException();
      Implementation.CleanUpPrinterPorts();
    }

    public static bool CreateIPPPort(string portName) {
      if (Implementation == null) throw new NotImplementedException();
      return Implementation.CreateIPPPort(portName);
    }

    public static bool ConvertPort(string printerName, string newPort) {
      if (Implementation == null) throw new NotImplementedException();
      return Implementation.ConvertPort(printerName, newPort);
    }

    public static void SetPrinterLocation(string printerName, string location) {
      if (Implementation == null) throw new NotImplementedException();
      Implementation.SetPrinterLocation(printerName, location);
    }

    public static void SetPrinterDetailPermissions(PrinterDetails details) {
      if (Implementation == null) throw new NotImplementedException();
      Implementation.SetPrinterDetailPermissions(details);
    }

    public static void SetQueuePermissions(List<PrinterInformation.QueueInfo> installedQueues) {
      if (Implementation == null) throw new NotImplementedException();
      Implementation.SetQueuePermissions(installedQueues);
    }

    public static void RenameQueues(Dictionary<string, string> prtNames) {
      if (Implementation == null) throw new NotImplementedException();
      Implementation.RenameQueues(prtNames);
    }
  }

  /// <summary>
  /// This is the contract a host supplies through WindowsPrinters.Implementation. Its default
  /// parameter values take effect only when a method is called through a variable of this interface
  /// type, because the facade always passes every argument.
  /// </summary>
  public interface IWindowsPrintersImpl {
    List<PrinterDetails> findSharePrinters(List<PrinterDetails> pQs, ref List<string> shares);
    List<PrinterDetails> findWindowsPrinters(bool onlyUSB = false);
    Dictionary<string, string> getDefaultQueues();
    Dictionary<string, string> getDefaultsReplace(string oldQueue, string newQueue);
    void setDefaults(Dictionary<string, string> dps);
    void reprintPDF(PrinterInformation.QueueInfo queue, JobData jd, string fileName, printJobParameters parms);
    void reprintXPS(PrinterInformation.QueueInfo queue, string fileName, printJobParameters parms, UPParameters upParms);
    string getPrinterSecurity(string name);
    void setPrinterSecurity(string name, string? definedSddl = null);
    /// <summary>
    /// The string return value and the out newDriverName are separate results, and both are handed
    /// back unchanged by the facade.
    /// </summary>
    string InstallPrinterDriverFromInfAPI(string infpath, string driverVersion, string driverName, bool overwrite, int timeout, bool driverInStore, out string newDriverName);
    int InstallPrinterFromInfPrintUI(string printername, string infpath, string drivername, string url, string? location = "", int timeout = 300);
    bool CreateTCPMonPort(string portName, string ipAddr);
    void DeleteTCPMonPort(string portName);
    void CleanUpPrinterPorts();
    bool CreateIPPPort(string portName);
    bool ConvertPort(string printerName, string newPort);
    void SetPrinterLocation(string printerName, string location);
    void SetPrinterDetailPermissions(PrinterDetails details);
    void SetQueuePermissions(List<PrinterInformation.QueueInfo> installedQueues);
    void RenameQueues(Dictionary<string, string> prtNames);
  }
}
