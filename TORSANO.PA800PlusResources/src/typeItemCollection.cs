/*
 * A List of typeItem that hides the indexer, Add, Insert and Remove with pass-through versions.
 * Add returns the element it appended, and the parameterless Add creates a default typeItem.
 * Because these members hide rather than override, a caller holding the list as List of typeItem
 * gets the base versions, which behave the same here.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace TORSANO.PA800PlusResources
{
	[Serializable]
	[EditorBrowsable(EditorBrowsableState.Advanced)]
	[ComVisible(false)]
	public class typeItemCollection : System.Collections.Generic.List<typeItem>
	{
		public new typeItem this[int index]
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

		public new typeItem Add(typeItem obj)
		{
			base.Add(obj);
			return obj;
		}

		public typeItem Add()
		{
			return this.Add(new typeItem());
		}

		public new void Insert(int index, typeItem obj)
		{
			base.Insert(index, obj);
		}

		public new void Remove(typeItem obj)
		{
			base.Remove(obj);
		}
	}
}
