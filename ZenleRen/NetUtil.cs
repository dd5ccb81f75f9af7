/*
 * IsItMe decides whether an identifier denotes the local machine: text that parses as an IP
 * address is matched against the addresses DNS resolves for the local computer name, and anything
 * else is compared with that name directly.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ZenleRen
{
	[Guid("441650FF-8C92-44ae-83D6-3B2489599C0A")]
	public class NetUtil : INetUtil
	{
		public NetUtil() {}

		private bool IsIP(string strCompID)
		{
			try 
			{ 
				System.Net.IPAddress.Parse(strCompID);
				return true;
			} 
			catch(Exception)
			{
				return false;
			}
		}

		private bool IsThisComputerName(string strComputerName)
		{
			// String equality here is case-sensitive, so "host" does not match "HOST".
			return strComputerName == System.Windows.Forms.SystemInformation.ComputerName;
		}

		private bool IsIPFound(string strIP) 
		{
			bool blnOut = false;
			// Resolution errors are not caught here and propagate out of IsItMe.
			System.Net.IPHostEntry hostEntry = System.Net.Dns.Resolve(System.Windows.Forms.SystemInformation.ComputerName);
			foreach(System.Net.IPAddress ipaddress in hostEntry.AddressList)
			{
				System.Net.IPAddress chkAddress = System.Net.IPAddress.Parse(strIP);
				if(chkAddress.Equals(ipaddress))
				{
					blnOut=true;
					break;
				}
			}

			return blnOut;
		}

		#region INetUtil Members

		public bool IsNetworked()
		{
			return SystemInformation.Network;
		}

		public bool IsItMe(string strCompID)
		{
			return (IsIP(strCompID) ? IsIPFound(strCompID) : IsThisComputerName(strCompID) );
		}

		#endregion
	}
}
