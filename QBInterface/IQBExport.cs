using System.Runtime.InteropServices;

namespace QBInterface
{
	/// <summary>
	/// Summary description for IQBExport.
	/// </summary>
	[GuidAttribute("897C6CED-84C5-49b3-AF48-C8BA1258245A")]
	public interface IQBExport
	{
		/// <summary>
		/// Exports the point-of-sale data of the store with the given ID into the accounting
		/// software.
		/// </summary>
		void Export(int nStoreID);
	}
}
