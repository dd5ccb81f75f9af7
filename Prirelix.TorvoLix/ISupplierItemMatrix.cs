/*
 * Contract for reading a supplier's quantity-priced item tiers, addressed by supplier id plus SKU
 * and matrix SKU. It returns minimum order sizes, costs or part numbers for a requested quantity.
 */
using System.Data.SqlClient;
using Prirelix.DB.Connection;
using Prirelix.BriviRix;

namespace Prirelix.TorvoLix
{
	[System.Runtime.InteropServices.GuidAttribute("96AFA9E5-0AB9-4155-BC3A-49A17C187853")]
	public interface ISupplierItemMatrix
	{
		int LookupMinimumQty(int nSupID, string strSKU,
			string strMatrixSKU);

		string LookupPartNoByQty(int nSupID, string strSKU,
			                     string strMatrixSKU, int nQty);

		double LookupCostByQty(int nSupID, string strSKU, 
			                   string strMatrixSKU, int nQty);
		
		string LookupPartNo(int nSupID, string strSKU, string strMatrixSKU,
			                int nQty, double cost);
	}
}
