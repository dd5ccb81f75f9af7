/*
 * Stores a Point location that XmlSerializer maps to a Location element under a
 * StringSearchBoxSettings root element.
 */
using System.Xml.Serialization;

namespace GaltaDex
{
	[System.Xml.Serialization.XmlRootAttribute(ElementName="StringSearchBoxSettings")]
	public class StringSearchSettings
	{
		private System.Drawing.Point _ptLoc;

		#region Constructors
		public StringSearchSettings()																	{ }
		#endregion Constructors

		#region Methods
		/// <summary>
		/// Builds a new serializer on each call, and callers use it to load or save instances of
		/// this type.
		/// </summary>
		public static XmlSerializer	GetXmlSerializer()													{return new XmlSerializer(typeof(StringSearchSettings));}
		#endregion Methods

		#region Properties
		[XmlElement(ElementName="Location")]
		public System.Drawing.Point		Location									{get{return _ptLoc;} set{_ptLoc=value;}}
		#endregion Properties
	}
}
