/*
 * Holds one ListItem element with a single Value attribute, serialized from __Value while the
 * XmlIgnore Value property wraps it; a null Value leaves the attribute out.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace TORSANO.PA800PlusResources
{
	[Serializable]
	[XmlRoot(ElementName = "ListItem", IsNullable = false)]
	[ComVisible(false)]
	public class ListItem
	{
		[XmlAttribute(AttributeName = "Value", Form = XmlSchemaForm.Unqualified, DataType = "string")]
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public string __Value;

		[XmlIgnore]
		public string Value
		{
			get
			{
				return __Value;
			}
			set
			{
				__Value = value;
			}
		}
	}
}
