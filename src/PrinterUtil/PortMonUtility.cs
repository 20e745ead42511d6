using System;
using Microsoft.Win32;

namespace PrinterUtil
{
	/// <summary>
	/// Reads a printer's network address from the registry entries of the print spooler and its
	/// Standard TCP/IP port monitor.
	/// </summary>
	internal class PortMonUtility
	{
		private const string PrintersKey = @"SYSTEM\CurrentControlSet\Control\Print\Printers\";
		private const string PortsKey = @"SYSTEM\CurrentControlSet\Control\Print\Monitors\Standard TCP/IP Port\Ports\";

		/// <summary>
		/// The IP address of the Standard TCP/IP port that the printer prints to.
		/// </summary>
		public string IPAddressFromPrinterName(string printerName)
		{
			Logging.Log.Entry();
			string port = ReadValue(PrintersKey + printerName, "Port");
			if (port == null)
			{
				throw new ApplicationException(String.Format("No port found for printer {0}", printerName));
			}
			string ipAddress = ReadValue(PortsKey + port, "IPAddress");
			if (ipAddress == null)
			{
				throw new ApplicationException(String.Format("No IP address found for port {0}", port));
			}
			Logging.Log.Exit();
			return ipAddress;
		}

		private static string ReadValue(string keyName, string valueName)
		{
			using (RegistryKey key = Registry.LocalMachine.OpenSubKey(keyName))
			{
				return key == null ? null : key.GetValue(valueName) as string;
			}
		}
	}
}
