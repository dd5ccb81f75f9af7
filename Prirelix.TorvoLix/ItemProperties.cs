/*
 * Holds one price tier from a supplier matrix row. Quantity is the row's minimum order; it is set
 * with Cost, PartNo and Priority by SupplierItemMatrix.LoadData and read back by its lookups.
 */
namespace Prirelix.TorvoLix
{
	internal class ItemProperties
	{
		private int _nQty;
		private double _cost;
		private int _nPriority;
		private string _strPartNo;

		public ItemProperties()
		{
		}

		public int Quantity
		{
			get
			{
				return _nQty;
			}
			set
			{
				_nQty = value;
			}
		}

		public double Cost
		{
			get
			{
				return _cost;
			}
			set
			{
				_cost = value;
			}
		}

		public int Priority
		{
			get
			{
				return _nPriority;
			}
			set
			{
				_nPriority = value;
			}
		}

		public string PartNo
		{
			get
			{
				return _strPartNo;
			}
			set
			{
				_strPartNo = value;
			}
		}
	}
}
