/*
 * Maps the typeDeviceState schema type, with a Description string and a long Value, serialized
 * from the double-underscore fields. Value is written only while __ValueSpecified is true, which
 * the Value setter sets. A new instance with no Value assigned therefore omits the attribute
 * rather than writing 0.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace TORSANO.PA800PlusResources
{
	[Serializable]
	[XmlType(TypeName = "typeDeviceState")]
	[EditorBrowsable(EditorBrowsableState.Advanced)]
	[ComVisible(false)]
	public class typeDeviceState
	{
		[XmlAttribute(AttributeName = "Description", DataType = "string")]
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public string __Description;

		[XmlAttribute(AttributeName = "Value", DataType = "long")]
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public long __Value;

		[XmlIgnore]
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public bool __ValueSpecified;

		[XmlIgnore]
		public long Value
		{
			get
			{
				return __Value;
			}
			set
			{
				__Value = value;
				__ValueSpecified = true;
			}
		}

		[XmlIgnore]
		public string Description
		{
			get
			{
				return __Description;
			}
			set
			{
				__Description = value;
			}
		}
	}
}
