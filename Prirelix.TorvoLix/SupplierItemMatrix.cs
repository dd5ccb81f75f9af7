/*
 * Answers tier lookups for one supplier at a time from an in-memory cache of that supplier's
 * matrix. Each public lookup compares the supplier id with the cached one and drops the cache when
 * it changes. LoadData then refills the cache from the sp_GetSupplierMatrix result, grouping rows
 * into one list per SKU and matrix SKU in the order the rows arrive. The lookups walk those lists
 * as if minimum quantities ascend. Any failure is rethrown as a BriviRix exception that wraps the
 * cause.
 */
using System;
using System.Collections;
using System.Data.SqlClient;
using Prirelix.DB.Connection;
using System.Data;
using Prirelix.BriviRix;

namespace Prirelix.TorvoLix
{
	[System.Runtime.InteropServices.GuidAttribute("F4C0E193-D570-497d-949B-DE61DD5C63A4")]
	public class SupplierItemMatrix:ISupplierItemMatrix
	{
		/// <summary>
		/// Starts at -1 with _matrix null, so the first lookup loads data whatever id it passes,
		/// since LoadData runs whenever _matrix is null.
		/// </summary>
		private int _nSupID = -1;
		private Hashtable _matrix = null;

		public SupplierItemMatrix()
		{
		}

		private void LoadData()
		{
			if(_matrix != null)
				return;
			
			// Filled aside and kept only when complete, so a failed load is retried.
			Hashtable matrix = new Hashtable();
			
			String strQuery = "sp_GetSupplierMatrix " + _nSupID.ToString();
			SqlDataAdapter da = new SqlDataAdapter(strQuery,VelveVioion.Connection);
			DataSet ds = new DataSet();
			da.Fill(ds);
			// Only the first result table is read; if the procedure returns none, this indexer
			// throws and the caller's catch wraps it.
			DataTable table = ds.Tables[0];
			for(int i=0;i<table.Rows.Count;i++)
			{
				DataRow row = table.Rows[i];
				ItemKey key = new ItemKey((string)row["SKU"],(string)row["MatrixSKU"]);
				
				ItemProperties properties = new ItemProperties();
				properties.Cost = Convert.ToDouble(row["Cost"]);
				properties.Quantity = Convert.ToInt32(row["MinOrder"]);
				properties.PartNo = Convert.ToString(row["PartNo"]);
				properties.Priority = Convert.ToInt32(row["Priority"]);

				ArrayList list=null;
				// A missing key reads as null here. Otherwise the existing list is removed and
				// re-added with the new tier appended, so each list keeps the query's row order.
				if(matrix[key] == null)
				{
					list = new ArrayList();
				}
				else
				{
					list = (ArrayList)matrix[key];
					matrix.Remove(key);
				}

				list.Add(properties);
				matrix.Add(key, list);
			}
			_matrix = matrix;
		}

		public string LookupPartNoByQty(int nSupID, string strSKU,
			string strMatrixSKU, int nQty)
		{
			// A new supplier id invalidates the cache, so alternating suppliers reload from the
			// database on each call.
			if(nSupID != _nSupID)
			{
				_nSupID = nSupID;
				_matrix = null;
			}

			string strRetVal = "";
			try
			{
			LoadData();
			ItemKey key = new ItemKey(strSKU,strMatrixSKU);

			if(_matrix[key]!=null)
			{
				ArrayList lstProperties = (ArrayList)_matrix[key];
				// Only an exact quantity match yields a part number; with tiers 1, 10 and 50 and
				// nQty 20, the loop stops at 50 and returns empty.
				for(int i=0;i<lstProperties.Count;i++)
				{
					ItemProperties properties = (ItemProperties)lstProperties[i];
					if(properties.Quantity == nQty)
					{
						strRetVal = properties.PartNo;
						break;
					}
					else if(properties.Quantity > nQty)
					{
						break;
					}
				}
			}
			}
			catch(Exception ex)
			{
				throw new BriviRix.BriviRix("Error looking up Part Number",ex);
			}

			return strRetVal;
		}

		public double LookupCostByQty(int nSupID, string strSKU, 
			string strMatrixSKU, int nQty)
		{
			if(nSupID != _nSupID)
			{
				_nSupID = nSupID;
				_matrix = null;
			}

			double cost = 0.00;
			try
			{
				LoadData();
				ItemKey key = new ItemKey(strSKU,strMatrixSKU);

				if(_matrix[key]!=null)
				{
					ArrayList lstProperties = (ArrayList)_matrix[key];
					for(int i=0;i<lstProperties.Count;i++)
					{
						ItemProperties properties = (ItemProperties)lstProperties[i];
						// Keeps the last tier whose minimum is at most nQty. Tiers 1 at 5.0, 10 at
						// 4.5 and 50 at 4.0 with nQty 20 give 4.5; an nQty below the first tier
						// returns 0.00.
						if(nQty < properties.Quantity)
							break;

						cost = properties.Cost;
					}
				}
			}
			catch(Exception ex)
			{
				throw new BriviRix.BriviRix("Error looking up cost",ex);
			}

			return cost;
		}

		public string LookupPartNo(int nSupID, string strSKU, string strMatrixSKU,
			int nQty, double cost)
		{
			if(nSupID != _nSupID)
			{
				_nSupID = nSupID;
				_matrix = null;
			}

			string strPartNo = "";
			try
			{
				LoadData();
				ItemKey key = new ItemKey(strSKU,strMatrixSKU);

				if(_matrix[key]!=null)
				{
					ArrayList lstProperties = (ArrayList)_matrix[key];
					for(int i=0;i<lstProperties.Count;i++)
					{
						ItemProperties properties = (ItemProperties)lstProperties[i];
						// Same walk as LookupCostByQty, so the part number of the highest tier
						// reached is returned, or empty below the first tier.
						if(nQty < properties.Quantity)
							break;

						strPartNo = properties.PartNo;
					}
				}
			}
			catch(Exception ex)
			{
				throw new BriviRix.BriviRix("Error looking up Part Number",ex);
			}

			return strPartNo;
		}


		public int LookupMinimumQty(int nSupID, string strSKU, string strMatrixSKU)
		{
			if(nSupID != _nSupID)
			{
				_nSupID = nSupID;
				_matrix = null;
			}

			// Returns 1 when the key has no tiers; otherwise it returns the first listed tier's
			// quantity, which is the smallest when rows arrive ascending.
			int minQty=1;
			try
			{
				LoadData();
				ItemKey key = new ItemKey(strSKU,strMatrixSKU);

				if(_matrix[key]!=null)
				{
					ArrayList lstProperties = (ArrayList)_matrix[key];
					if(lstProperties.Count > 0)
					{
						ItemProperties properties = (ItemProperties)lstProperties[0];
						minQty = properties.Quantity;
					}
				}
			}
			catch(Exception ex)
			{
				throw new BriviRix.BriviRix("Error looking up cost",ex);
			}

			return minQty;
		}
	}
}
