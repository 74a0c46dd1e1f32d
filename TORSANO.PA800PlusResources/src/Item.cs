/*
 * Holds one Item element's attributes and optional nested List so XmlSerializer can read and write
 * it. Each value lives in a public double-underscore field that carries the XML mapping. A
 * matching public property marked XmlIgnore wraps each field, so only the fields reach the XML.
 * For value-type attributes, a companion bool field ending in Specified tells XmlSerializer
 * whether to write the attribute, and the serializer sets it true on read when the attribute is
 * present. The property setters set that flag, so values assigned through properties are written,
 * while values assigned to the fields alone are not. String attributes have no flag because a null
 * string is simply left out.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace TORSANO.PA800PlusResources
{
	/// <summary>
	/// The XmlRoot name lets an Item be serialized on its own with the same element name it has
	/// inside ItemDefinitions, and ComVisible(false) keeps the type out of COM.
	/// </summary>
	[Serializable]
	[XmlRoot(ElementName = "Item", IsNullable = false)]
	[ComVisible(false)]
	public class Item
	{
		[XmlAttribute(AttributeName = "CategoryType", Form = XmlSchemaForm.Unqualified)]
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public CategoryType __CategoryType;

		/// <summary>
		/// A new Item leaves this false, so CategoryType is omitted until the property or this flag
		/// is set; XmlSerializer pairs it with __CategoryType by the Specified suffix on the name.
		/// </summary>
		[XmlIgnore]
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public bool __CategoryTypeSpecified;

		[XmlAttribute(AttributeName = "ConventionType", Form = XmlSchemaForm.Unqualified)]
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public ConventionType __ConventionType;

		[XmlIgnore]
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public bool __ConventionTypeSpecified;

		[XmlAttribute(AttributeName = "DataType", Form = XmlSchemaForm.Unqualified)]
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public DataType __DataType;

		/// <summary>
		/// Unlike its neighbours, this enum has no Specified flag, so XmlSerializer always writes
		/// AuditLevel, using the enum's default value when nothing was assigned.
		/// </summary>
		[XmlAttribute(AttributeName = "AuditLevel", Form = XmlSchemaForm.Unqualified)]
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public AuditLevel __AuditLevel;

		/// <summary>
		/// Pairs with __DataType by name, not by position, so its place after __AuditLevel does not
		/// matter.
		/// </summary>
		[XmlIgnore]
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public bool __DataTypeSpecified;

		/// <summary>
		/// String attributes need no flag: a null field is left out of the XML, and an absent
		/// attribute reads back as null.
		/// </summary>
		[XmlAttribute(AttributeName = "DefaultValue", Form = XmlSchemaForm.Unqualified, DataType = "string")]
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public string __DefaultValue;

		[XmlAttribute(AttributeName = "Description", Form = XmlSchemaForm.Unqualified, DataType = "string")]
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public string __Description;

		[XmlAttribute(AttributeName = "Digits", Form = XmlSchemaForm.Unqualified, DataType = "string")]
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public string __Digits;

		/// <summary>
		/// Booleans use the schema boolean type; with the flag false the attribute is omitted, and
		/// an absent attribute reads back as false with the flag still false.
		/// </summary>
		[XmlAttribute(AttributeName = "DirectControl", Form = XmlSchemaForm.Unqualified, DataType = "boolean")]
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public bool __DirectControl;

		[XmlIgnore]
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public bool __DirectControlSpecified;

		/// <summary>
		/// Here Duration is a boolean attribute, unlike the float Duration on typeItem.
		/// </summary>
		[XmlAttribute(AttributeName = "Duration", Form = XmlSchemaForm.Unqualified, DataType = "boolean")]
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public bool __Duration;

		[XmlIgnore]
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public bool __DurationSpecified;

		[XmlAttribute(AttributeName = "GridColumnIndex", Form = XmlSchemaForm.Unqualified, DataType = "string")]
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public string __GridColumnIndex;

		/// <summary>
		/// A zero ID is still written once __IDSpecified is true, so the flag, not the value,
		/// decides whether the attribute appears.
		/// </summary>
		[XmlAttribute(AttributeName = "ID", Form = XmlSchemaForm.Unqualified, DataType = "long")]
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public long __ID;

		[XmlIgnore]
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public bool __IDSpecified;

		[XmlAttribute(AttributeName = "Implemented", Form = XmlSchemaForm.Unqualified, DataType = "boolean")]
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public bool __Implemented;

		[XmlIgnore]
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public bool __ImplementedSpecified;

		[XmlAttribute(AttributeName = "InitialConditions", Form = XmlSchemaForm.Unqualified, DataType = "boolean")]
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public bool __InitialConditions;

		[XmlIgnore]
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public bool __InitialConditionsSpecified;

		/// <summary>
		/// Serialized as a child List element rather than an attribute. While null, no element is
		/// written, and reading a document without one leaves it null until the List property is
		/// read.
		/// </summary>
		[XmlElement(Type = typeof(TORSANO.PA800PlusResources.List), ElementName = "List", IsNullable = false, Form = XmlSchemaForm.Qualified)]
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public List __List;

		[XmlAttribute(AttributeName = "MaxValue", Form = XmlSchemaForm.Unqualified, DataType = "string")]
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public string __MaxValue;

		[XmlAttribute(AttributeName = "MinAbsolute", Form = XmlSchemaForm.Unqualified, DataType = "string")]
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public string __MinAbsolute;

		[XmlAttribute(AttributeName = "MinValue", Form = XmlSchemaForm.Unqualified, DataType = "string")]
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public string __MinValue;

		[XmlAttribute(AttributeName = "Name", Form = XmlSchemaForm.Unqualified, DataType = "string")]
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public string __Name;

		[XmlAttribute(AttributeName = "OldValue", Form = XmlSchemaForm.Unqualified, DataType = "string")]
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public string __OldValue;

		[XmlAttribute(AttributeName = "ReferenceItemID", Form = XmlSchemaForm.Unqualified, DataType = "string")]
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public string __ReferenceItemID;

		[XmlAttribute(AttributeName = "ResourceKey", Form = XmlSchemaForm.Unqualified, DataType = "string")]
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public string __ResourceKey;

		[XmlAttribute(AttributeName = "ResourceRequired", Form = XmlSchemaForm.Unqualified, DataType = "boolean")]
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public bool __ResourceRequired;

		[XmlIgnore]
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public bool __ResourceRequiredSpecified;

		[XmlAttribute(AttributeName = "Response", Form = XmlSchemaForm.Unqualified, DataType = "string")]
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public string __Response;

		/// <summary>
		/// Uses the same DataType enum as __DataType, but maps to its own Return attribute with its
		/// own flag.
		/// </summary>
		[XmlAttribute(AttributeName = "Return", Form = XmlSchemaForm.Unqualified)]
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public DataType __Return;

		[XmlIgnore]
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public bool __ReturnSpecified;

		[XmlAttribute(AttributeName = "SeparationType", Form = XmlSchemaForm.Unqualified)]
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public SeparationType __SeparationType;

		[XmlIgnore]
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public bool __SeparationTypeSpecified;

		[XmlAttribute(AttributeName = "Step", Form = XmlSchemaForm.Unqualified, DataType = "string")]
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public string __Step;

		[XmlAttribute(AttributeName = "TimeProgramming", Form = XmlSchemaForm.Unqualified, DataType = "boolean")]
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public bool __TimeProgramming;

		[XmlIgnore]
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public bool __TimeProgrammingSpecified;

		[XmlAttribute(AttributeName = "Units", Form = XmlSchemaForm.Unqualified, DataType = "string")]
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public string __Units;

		[XmlAttribute(AttributeName = "ValidationRequired", Form = XmlSchemaForm.Unqualified, DataType = "boolean")]
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public bool __ValidationRequired;

		[XmlIgnore]
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public bool __ValidationRequiredSpecified;

		[XmlAttribute(AttributeName = "Required", Form = XmlSchemaForm.Unqualified, DataType = "boolean")]
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public bool __Required;

		[XmlIgnore]
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public bool __RequiredSpecified;

		[XmlAttribute(AttributeName = "Value", Form = XmlSchemaForm.Unqualified, DataType = "string")]
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public string __Value;

		/// <summary>
		/// The setter also marks __IDSpecified, and no property clears it again. For example, new
		/// Item { ID = 0 } writes ID="0", while new Item() writes no ID attribute.
		/// </summary>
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

		/// <summary>
		/// String properties only pass through to their field, so assigning null removes that
		/// attribute from the next serialization.
		/// </summary>
		[XmlIgnore]
		public string Name
		{
			get
			{
				return __Name;
			}
			set
			{
				__Name = value;
			}
		}

		[XmlIgnore]
		public string ResourceKey
		{
			get
			{
				return __ResourceKey;
			}
			set
			{
				__ResourceKey = value;
			}
		}

		/// <summary>
		/// Assigning false still sets the flag, so ResourceRequired="false" appears in the output,
		/// whereas an Item whose property was never set writes no ResourceRequired attribute.
		/// </summary>
		[XmlIgnore]
		public bool ResourceRequired
		{
			get
			{
				return __ResourceRequired;
			}
			set
			{
				__ResourceRequired = value;
				__ResourceRequiredSpecified = true;
			}
		}

		[XmlIgnore]
		public bool Implemented
		{
			get
			{
				return __Implemented;
			}
			set
			{
				__Implemented = value;
				__ImplementedSpecified = true;
			}
		}

		[XmlIgnore]
		public bool ValidationRequired
		{
			get
			{
				return __ValidationRequired;
			}
			set
			{
				__ValidationRequired = value;
				__ValidationRequiredSpecified = true;
			}
		}

		[XmlIgnore]
		public bool Required
		{
			get
			{
				return __Required;
			}
			set
			{
				__Required = value;
				__RequiredSpecified = true;
			}
		}

		[XmlIgnore]
		public bool DirectControl
		{
			get
			{
				return __DirectControl;
			}
			set
			{
				__DirectControl = value;
				__DirectControlSpecified = true;
			}
		}

		[XmlIgnore]
		public bool TimeProgramming
		{
			get
			{
				return __TimeProgramming;
			}
			set
			{
				__TimeProgramming = value;
				__TimeProgrammingSpecified = true;
			}
		}

		[XmlIgnore]
		public bool InitialConditions
		{
			get
			{
				return __InitialConditions;
			}
			set
			{
				__InitialConditions = value;
				__InitialConditionsSpecified = true;
			}
		}

		/// <summary>
		/// The enum's default value is written only after an explicit assignment, because the
		/// setter is what turns __DataTypeSpecified on.
		/// </summary>
		[XmlIgnore]
		public DataType DataType
		{
			get
			{
				return __DataType;
			}
			set
			{
				__DataType = value;
				__DataTypeSpecified = true;
			}
		}

		/// <summary>
		/// Has no flag to set, because __AuditLevel is written on every serialization.
		/// </summary>
		[XmlIgnore]
		public AuditLevel AuditLevel
		{
			get
			{
				return __AuditLevel;
			}
			set
			{
				__AuditLevel = value;
			}
		}

		[XmlIgnore]
		public SeparationType SeparationType
		{
			get
			{
				return __SeparationType;
			}
			set
			{
				__SeparationType = value;
				__SeparationTypeSpecified = true;
			}
		}

		[XmlIgnore]
		public CategoryType CategoryType
		{
			get
			{
				return __CategoryType;
			}
			set
			{
				__CategoryType = value;
				__CategoryTypeSpecified = true;
			}
		}

		[XmlIgnore]
		public ConventionType ConventionType
		{
			get
			{
				return __ConventionType;
			}
			set
			{
				__ConventionType = value;
				__ConventionTypeSpecified = true;
			}
		}

		[XmlIgnore]
		public string GridColumnIndex
		{
			get
			{
				return __GridColumnIndex;
			}
			set
			{
				__GridColumnIndex = value;
			}
		}

		[XmlIgnore]
		public string DefaultValue
		{
			get
			{
				return __DefaultValue;
			}
			set
			{
				__DefaultValue = value;
			}
		}

		[XmlIgnore]
		public string MinValue
		{
			get
			{
				return __MinValue;
			}
			set
			{
				__MinValue = value;
			}
		}

		[XmlIgnore]
		public string MaxValue
		{
			get
			{
				return __MaxValue;
			}
			set
			{
				__MaxValue = value;
			}
		}

		[XmlIgnore]
		public string Digits
		{
			get
			{
				return __Digits;
			}
			set
			{
				__Digits = value;
			}
		}

		[XmlIgnore]
		public string Step
		{
			get
			{
				return __Step;
			}
			set
			{
				__Step = value;
			}
		}

		[XmlIgnore]
		public string MinAbsolute
		{
			get
			{
				return __MinAbsolute;
			}
			set
			{
				__MinAbsolute = value;
			}
		}

		[XmlIgnore]
		public string Units
		{
			get
			{
				return __Units;
			}
			set
			{
				__Units = value;
			}
		}

		/// <summary>
		/// Setting Return marks __ReturnSpecified independently of DataType, so either attribute
		/// can appear without the other.
		/// </summary>
		[XmlIgnore]
		public DataType Return
		{
			get
			{
				return __Return;
			}
			set
			{
				__Return = value;
				__ReturnSpecified = true;
			}
		}

		[XmlIgnore]
		public string Response
		{
			get
			{
				return __Response;
			}
			set
			{
				__Response = value;
			}
		}

		[XmlIgnore]
		public bool Duration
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

		[XmlIgnore]
		public string ReferenceItemID
		{
			get
			{
				return __ReferenceItemID;
			}
			set
			{
				__ReferenceItemID = value;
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
		public string OldValue
		{
			get
			{
				return __OldValue;
			}
			set
			{
				__OldValue = value;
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

		/// <summary>
		/// Reading this property creates and stores an empty List when none exists. Even a
		/// read-only check therefore makes the Item emit an empty List element on the next
		/// serialization.
		/// </summary>
		[XmlIgnore]
		public TORSANO.PA800PlusResources.List List
		{
			get
			{
				return __List ?? (__List = new List());
			}
			set
			{
				__List = value;
			}
		}
	}
}
