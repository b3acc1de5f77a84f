/*
 * Lets Setup create, with new, the COM class of this ID.
 */
using System.Runtime.InteropServices;
partial class Setup {
 [ComImport, Guid("00021401-0000-0000-C000-000000000046")] class ShellLink {}
}
