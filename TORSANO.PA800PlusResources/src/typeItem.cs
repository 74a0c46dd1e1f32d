/*
 * Maps the typeItem schema type, with a long ID, a string Value and a float Duration, each written
 * only while its Specified flag is true; every property setter sets its flag.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace TORSANO.PA800PlusResources
{
	[Serializable]
	[XmlType(TypeName = "typeItem")]
	[EditorBrowsable(EditorBrowsableState.Advanced)]
	[ComVisible(false)]
	public class typeItem
	{
		/// <summary>
		/// Duration is read and written as the schema float type here, unlike the boolean Duration
		/// on Item.
		/// </summary>
		[XmlAttribute(AttributeName = "Duration", DataType = "float")]
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public float __Duration;

		[XmlIgnore]
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public bool __DurationSpecified;

		[XmlAttribute(AttributeName = "ID", DataType = "long")]
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public long __ID;

		[XmlIgnore]
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public bool __IDSpecified;

		[XmlAttribute(AttributeName = "Value", DataType = "string")]
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public string __Value;

		/// <summary>
		/// Unlike the other string fields in these types, Value has a Specified flag, so a Value
		/// assigned straight to __Value without the flag is not written even when non-null.
		/// </summary>
		[XmlIgnore]
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public bool __ValueSpecified;

		[XmlIgnore]
		public long ID
		{
			get
			{
				return __ID;
			}
			set
			{
				__ID = value;
				__IDSpecified = true;
			}
		}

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
				__ValueSpecified = true;
			}
		}

		[XmlIgnore]
		public float Duration
		{
			get
			{
				return __Duration;
			}
			set
			{
				__Duration = value;
				__DurationSpecified = true;
			}
		}
	}
}
