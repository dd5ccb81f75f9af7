/*
 * Pairs a SKU with a matrix SKU as the Hashtable key for one supplier's tiers. Equals compares
 * both strings by value, and GetHashCode returns one constant, so all keys share a bucket and
 * matching rests on Equals.
 */
namespace Prirelix.TorvoLix
{
	internal class ItemKey
	{
		private string _strSKU;
		private string _strMatrixSKU;

		public ItemKey(string strSKU,string strMatrixSKU)
		{
			_strSKU = strSKU;
			_strMatrixSKU = strMatrixSKU;
		}

		public string SKU
		{
			get
			{
				return _strSKU;
			}
			set
			{
				_strSKU = value;
			}
		}

		public string MatrixSKU
		{
			get
			{
				return _strMatrixSKU;
			}
			set
			{
				_strMatrixSKU = value;
			}
		}

		public override int GetHashCode()
		{
			return 0;
		}

		public override bool Equals(object obj)
		{
			ItemKey key = obj as ItemKey;
			if(key == null)
				return false;

			// String == compares contents, so a key built from a query row matches one built from
			// lookup arguments.
			if(SKU == key.SKU && MatrixSKU == key.MatrixSKU)
				return true;
			else
				return false;
		}
	}
}
