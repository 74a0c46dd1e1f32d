/*
 * Models a List element whose ListItem children are written directly beneath it with no wrapper.
 * The children are held in ListItemCollection, which is created empty on first access. The
 * indexer, Count, Add, Clear, Remove and enumerator all delegate to that collection, mirroring
 * ItemDefinitions.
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
	[XmlRoot(ElementName = "List", IsNullable = false)]
	[ComVisible(false)]
	public class List
	{
		[XmlElement(Type = typeof(TORSANO.PA800PlusResources.ListItem), ElementName = "ListItem", IsNullable = false, Form = XmlSchemaForm.Qualified)]
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public ListItemCollection __ListItemCollection;

		[XmlIgnore]
		public ListItem this[int index]
		{
			get
			{
				return ListItemCollection[index];
			}
		}

		[XmlIgnore]
		public int Count
		{
			get
			{
				return ListItemCollection.Count;
			}
		}

		[XmlIgnore]
		public ListItemCollection ListItemCollection
		{
			get
			{
				return __ListItemCollection ?? (__ListItemCollection = new ListItemCollection());
			}
			set
			{
				__ListItemCollection = value;
			}
		}

		public ListItem Add(ListItem obj)
		{
			return ListItemCollection.Add(obj);
		}

		public void Clear()
		{
			ListItemCollection.Clear();
		}

		[DispId(-4)]
		public IEnumerator GetEnumerator()
		{
			return ListItemCollection.GetEnumerator();
		}

		/// <summary>
		/// Uses the same lookup-then-remove-by-value order as ItemDefinitions.Remove, so a
		/// duplicated instance is removed at its first position.
		/// </summary>
		public ListItem Remove(int index)
		{
			var result = ListItemCollection[index];
			ListItemCollection.Remove(result);
			return result;
		}

		public void Remove(object obj)
		{
			ListItemCollection.Remove((ListItem)obj);
		}
	}
}
