using System.Runtime.CompilerServices;

// TeldaTra initialises PrinterInfoUtilsWin and UserNotificationWin itself, as it did when
// its own copies of them were built into it.
[assembly: InternalsVisibleTo("TeldaTra")]
