/*
 * Defines an XML-serializable data tree whose root element is ItemValues, with DeviceState,
 * BitsStatus and Items as child elements. Each class keeps its serialized state in public
 * double-underscore fields and exposes XmlIgnore properties that create an empty child on first
 * read. BitsStatus and Items wrap a typed collection and forward indexing, counting, adding,
 * clearing, enumeration and removal to it. As a result, code can walk the tree, such as
 * values.Items.Add(item), without null checks.
 */
namespace TORSANO.PA800PlusResources
{
	[global::System.Xml.Serialization.XmlRootAttribute(ElementName = "ItemValues", IsNullable = false)]
	[global::System.Runtime.InteropServices.ComVisibleAttribute(false)]
    [System.Serializable()]
    public class ItemValues {
		/// <summary>
		/// XmlSerializer reads and writes these fields. With IsNullable = false, a null field is
		/// left out of the XML instead of being written as xsi:nil.
		/// </summary>
		[global::System.Xml.Serialization.XmlElementAttribute(Type = typeof(typeDeviceState), ElementName = "DeviceState", IsNullable = false, Form = System.Xml.Schema.XmlSchemaForm.Qualified)]
		[global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
		public typeDeviceState __DeviceState;

		[global::System.Xml.Serialization.XmlElementAttribute(Type = typeof(BitsStatus), ElementName = "BitsStatus", IsNullable = false, Form = System.Xml.Schema.XmlSchemaForm.Qualified)]
		[global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
		public BitsStatus __BitsStatus;

		[global::System.Xml.Serialization.XmlElementAttribute(Type = typeof(Items), ElementName = "Items", IsNullable = false, Form = System.Xml.Schema.XmlSchemaForm.Qualified)]
		[global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
		public Items __Items;

		[global::System.Xml.Serialization.XmlIgnoreAttribute()]
		public typeDeviceState DeviceState {
			get {
				// Reading the property stores a new empty instance in the field. Once anything
				// reads it, serialization emits that element even if nothing was filled in.
				// BitsStatus and Items below behave the same way.
				return (this.__DeviceState ?? (this.__DeviceState = new typeDeviceState()));
			}
			set {
				this.__DeviceState = value;
			}
		}

		[global::System.Xml.Serialization.XmlIgnoreAttribute()]
		public BitsStatus BitsStatus {
			get {
				return (this.__BitsStatus ?? (this.__BitsStatus = new BitsStatus()));
			}
			set {
				this.__BitsStatus = value;
			}
		}

		[global::System.Xml.Serialization.XmlIgnoreAttribute()]
		public Items Items {
			get {
				return (this.__Items ?? (this.__Items = new Items()));
			}
			set {
				this.__Items = value;
			}
		}
	}

	[global::System.Runtime.InteropServices.ComVisibleAttribute(false)]
	[global::System.Xml.Serialization.XmlTypeAttribute(TypeName = "BitsStatus")]
    [System.Serializable()]
    public class BitsStatus {
		/// <summary>
		/// XmlElement on a collection field writes each entry as a repeated Bit element directly
		/// under BitsStatus, with no wrapper element.
		/// </summary>
		[global::System.Xml.Serialization.XmlElementAttribute(Type = typeof(typeBit), ElementName = "Bit", IsNullable = false, Form = System.Xml.Schema.XmlSchemaForm.Qualified)]
		[global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
		public typeBitCollection __BitCollection;

		[global::System.Xml.Serialization.XmlIgnoreAttribute()]
		public typeBit this[int index] {
			get {
				return this.BitCollection[index];
			}
		}

		[global::System.Xml.Serialization.XmlIgnoreAttribute()]
		public int Count {
			get {
				return this.BitCollection.Count;
			}
		}

		[global::System.Xml.Serialization.XmlIgnoreAttribute()]
		public typeBitCollection BitCollection {
			get {
				// A null collection, whether never set or set to null, is replaced here. The
				// indexer, Count and the other members therefore never work on null.
				return (this.__BitCollection ?? (this.__BitCollection = new typeBitCollection()));
			}
			set {
				this.__BitCollection = value;
			}
		}

		public typeBit Add(typeBit obj) {
			return this.BitCollection.Add(obj);
		}

		public void Clear() {
			this.BitCollection.Clear();
		}

		/// <summary>
		/// Dispatch id -4 is the COM standard enumerator id. The method also lets foreach run
		/// directly over a BitsStatus.
		/// </summary>
		[global::System.Runtime.InteropServices.DispIdAttribute(-4)]
		public global::System.Collections.IEnumerator GetEnumerator() {
			return this.BitCollection.GetEnumerator();
		}

		/// <summary>
		/// Fetches the entry by position first, then removes it by reference through the collection
		/// and returns it to the caller.
		/// </summary>
		public typeBit Remove(int index) {
			typeBit itemAtIndex = this.BitCollection[index];
			this.BitCollection.Remove(itemAtIndex);
			return itemAtIndex;
		}

		public void Remove(object obj) {
			// A non-null argument of another type throws InvalidCastException here, before the
			// collection is touched.
			this.BitCollection.Remove(((typeBit)(obj)));
		}
	}

	[global::System.Runtime.InteropServices.ComVisibleAttribute(false)]
	[global::System.Xml.Serialization.XmlTypeAttribute(TypeName = "Items")]
    [System.Serializable()]
    public class Items {
		/// <summary>
		/// Mirrors BitsStatus: entries serialize as repeated Item elements, and the members below
		/// forward to the lazily created typeItemCollection.
		/// </summary>
		[global::System.Xml.Serialization.XmlElementAttribute(Type = typeof(typeItem), ElementName = "Item", IsNullable = false, Form = System.Xml.Schema.XmlSchemaForm.Qualified)]
		[global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
		public typeItemCollection __ItemCollection;

		[global::System.Xml.Serialization.XmlIgnoreAttribute()]
		public typeItem this[int index] {
			get {
				return this.ItemCollection[index];
			}
		}

		[global::System.Xml.Serialization.XmlIgnoreAttribute()]
		public int Count {
			get {
				return this.ItemCollection.Count;
			}
		}

		[global::System.Xml.Serialization.XmlIgnoreAttribute()]
		public typeItemCollection ItemCollection {
			get {
				return (this.__ItemCollection ?? (this.__ItemCollection = new typeItemCollection()));
			}
			set {
				this.__ItemCollection = value;
			}
		}

		public typeItem Add(typeItem obj) {
			return this.ItemCollection.Add(obj);
		}

		public void Clear() {
			this.ItemCollection.Clear();
		}

		[global::System.Runtime.InteropServices.DispIdAttribute(-4)]
		public global::System.Collections.IEnumerator GetEnumerator() {
			return this.ItemCollection.GetEnumerator();
		}

		public typeItem Remove(int index) {
			typeItem itemAtIndex = this.ItemCollection[index];
			this.ItemCollection.Remove(itemAtIndex);
			return itemAtIndex;
		}

		public void Remove(object obj) {
			this.ItemCollection.Remove(((typeItem)(obj)));
		}
	}
}
