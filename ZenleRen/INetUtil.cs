/*
 * Declares checks for network presence and whether an identifier means this machine.
 */
using System;
using System.Runtime.InteropServices;

namespace ZenleRen
{
	[Guid("893ABF6A-067F-43cf-8110-87BF1FEA0EC2")]
	public interface INetUtil
	{
		bool IsNetworked();
		bool IsItMe(string strCompID);

	}
}
