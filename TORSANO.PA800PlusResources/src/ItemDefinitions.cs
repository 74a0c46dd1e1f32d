/*
 * Defines the root ItemDefinitions document, with a Version attribute and a flat sequence of Item
 * elements, plus the list types used for Item and ListItem. ItemDefinitions reaches its items
 * through ItemCollection, which is created empty on first access, and its indexer, Count, Add,
 * Clear, Remove and enumerator all delegate to that collection. The two collection classes derive
 * from List of T and hide Add so that it returns the added element.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace TORSANO.PA800PlusResources
{
	[Serializable]
	[EditorBrowsable(EditorBrowsableState.Advanced)]
	[ComVisible(false)]
	public class ListItemCollection : System.Collections.Generic.List<TORSANO.PA800PlusResources.ListItem>
	{
		public new ListItem this[int index]
		{
			get
			{
				return base[index];
			}
			set
			{
				base[index] = value;
			}
		}

		public new ListItem Add(ListItem obj)
		{
			base.Add(obj);
			return obj;
		}

		/// <summary>
		/// Appends a default ListItem and returns it, so the caller can fill its fields afterwards.
		/// </summary>
		public ListItem Add()
		{
			return this.Add(new ListItem());
		}
	}

	[Serializable]
	[EditorBrowsable(EditorBrowsableState.Advanced)]
	[ComVisible(false)]
	public class ItemCollection : System.Collections.Generic.List<TORSANO.PA800PlusResources.Item>
	{
		public new Item this[int index]
		{
			get
			{
				return base[index];
			}
			set
			{
				base[index] = value;
			}
		}

		public new Item Add(Item obj)
		{
			base.Add(obj);
			return obj;
		}

		public Item Add()
		{
			return this.Add(new Item());
		}

		public new void Remove(Item obj)
		{
			base.Remove(obj);
		}
	}

	[Serializable]
	[XmlRoot(ElementName = "ItemDefinitions", IsNullable = false)]
	[ComVisible(false)]
	public class ItemDefinitions
	{
		/// <summary>
		/// XmlElement on a collection writes each Item as a direct Item child with no wrapping
		/// element, and an empty or null collection writes none.
		/// </summary>
		[XmlElement(Type = typeof(TORSANO.PA800PlusResources.Item), ElementName = "Item", IsNullable = false, Form = XmlSchemaForm.Qualified)]
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public ItemCollection __ItemCollection;

		[XmlAttribute(AttributeName = "Version", Form = XmlSchemaForm.Unqualified, DataType = "string")]
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public string __Version;

		[XmlIgnore]
		public Item this[int index]
		{
			get
			{
				// Goes through ItemCollection, so this never meets a null list, but an index
				// outside 0 to Count-1 throws.
				return ItemCollection[index];
			}
		}

		[XmlIgnore]
		public int Count
		{
			get
			{
				return ItemCollection.Count;
			}
		}

		[XmlIgnore]
		public string Version
		{
			get
			{
				return __Version;
			}
			set
			{
				__Version = value;
			}
		}

		[XmlIgnore]
		public ItemCollection ItemCollection
		{
			get
			{
				return __ItemCollection ?? (__ItemCollection = new ItemCollection());
			}
			set
			{
				__ItemCollection = value;
			}
		}

		public Item Add(Item obj)
		{
			return ItemCollection.Add(obj);
		}

		public void Clear()
		{
			ItemCollection.Clear();
		}

		/// <summary>
		/// DispId -4 marks this as the COM enumerator member; the public GetEnumerator also lets
		/// foreach walk the items, each typed as object.
		/// </summary>
		[DispId(-4)]
		public IEnumerator GetEnumerator()
		{
			return ItemCollection.GetEnumerator();
		}

		/// <summary>
		/// Looks the item up by index and then removes by value, so List's first-match rule
		/// applies: if the same instance also sits at a lower index, that earlier entry is removed.
		/// An out-of-range index throws before anything changes.
		/// </summary>
		public Item Remove(int index)
		{
			var result = ItemCollection[index];
			ItemCollection.Remove(result);
			return result;
		}

		/// <summary>
		/// The cast throws InvalidCastException for anything that is not an Item.
		/// </summary>
		public void Remove(object obj)
		{
			ItemCollection.Remove((Item)obj);
		}
	}
}
