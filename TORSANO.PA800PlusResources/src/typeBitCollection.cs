/*
 * A List of typeBit whose hiding Add returns the appended element, and whose parameterless Add
 * creates, appends and returns a default typeBit for the caller to fill.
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
	public class typeBitCollection : System.Collections.Generic.List<typeBit>
	{
		public new typeBit this[int index]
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

		public new typeBit Add(typeBit obj)
		{
			base.Add(obj);
			return obj;
		}

		public typeBit Add()
		{
			return this.Add(new typeBit());
		}
	}
}
