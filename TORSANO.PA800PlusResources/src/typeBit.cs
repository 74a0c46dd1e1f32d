/*
 * Maps the schema type typeBit, with Description, Index and Value attributes, for XmlSerializer.
 * As in Item, the double-underscore fields are what get serialized, and the properties are
 * XmlIgnore wrappers. The long Index is written only while __IndexSpecified is true, which the
 * Index setter sets.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace TORSANO.PA800PlusResources
{
	[Serializable]
	[XmlType(TypeName = "typeBit")]
	[EditorBrowsable(EditorBrowsableState.Advanced)]
	[ComVisible(false)]
	public class typeBit
	{
		[XmlAttribute(AttributeName = "Description", DataType = "string")]
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public string __Description;

		[XmlAttribute(AttributeName = "Index", DataType = "long")]
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public long __Index;

		/// <summary>
		/// A new typeBit leaves this false and omits Index; after reading, true means the attribute
		/// was present, even when its value is 0.
		/// </summary>
		[XmlIgnore]
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public bool __IndexSpecified;

		[XmlAttribute(AttributeName = "Value", DataType = "string")]
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public string __Value;

		[XmlIgnore]
		public long Index
		{
			get
			{
				return __Index;
			}
			set
			{
				__Index = value;
				__IndexSpecified = true;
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
