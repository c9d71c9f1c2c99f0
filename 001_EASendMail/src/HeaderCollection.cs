/*
 * Keeps an ordered list of mail header fields and accepts only HeaderItem objects; every inherited
 * way of adding or replacing elements checks the element type first. Callers find fields by name
 * with a case-insensitive search: SearchKey returns the first match, and RemoveKey, GetValueOfKey
 * and ReplaceHeader build on that search. The ToString overloads turn the list into header text,
 * one "Key: Value" line per field, each ending with MimeUtils.NewLine. Copy builds an independent
 * list of item copies.
 */
using System;
using System.Collections;
using System.Text;

namespace EASendMail
{
	/// <summary>
	/// This is a header collection class
	/// </summary>
	public sealed class HeaderCollection:System.Collections.ArrayList
	{
		public HeaderCollection()
		{
		}

		/// <summary>
		/// The typed overloads add straight to the base list, because the compiler has already
		/// fixed the argument type. The object overload below has to check the type at run time.
		/// </summary>
		public int Add(HeaderItem value)
		{
			return base.Add(value);
		}

		/// <summary>
		/// The string is split at its first colon by the HeaderItem constructor. A string with no
		/// colon throws before anything is added.
		/// </summary>
		public int Add(string keyvalue)
		{
			HeaderItem oItem = new HeaderItem(keyvalue);
			return base.Add(oItem);
		}

		public int Add(string headerKey,string headerValue)
		{
			HeaderItem oItem = new HeaderItem(headerKey,headerValue);
			return base.Add(oItem);
		}

		public override int Add(object value)
		{
			// The check compares the exact runtime type name, so any other type throws
			// InvalidCastException. A null value throws NullReferenceException here, because
			// GetType is called on it.
			string strTypeName = value.GetType().ToString();
	
			if(String.Compare(strTypeName,"EASendMail.HeaderItem") != 0)
			{
				throw new System.InvalidCastException("Parameter is invalid class type, object type must be HeaderItem.");
			}
			
			return base.Add(value);
		}

		public override object this[int index] 
		{ 
			get
			{
				return base[index];
			}
			set
			{
				string strTypeName = value.GetType().ToString();
	
				if(String.Compare(strTypeName,"EASendMail.HeaderItem") != 0)
				{
					throw new System.InvalidCastException("Parameter is invalid class type, object type must be HeaderItem.");
				}
				base[index] = value;
			}
		}

		public override void Insert(int index,object value)
		{
			string strTypeName = value.GetType().ToString();
	
			if(String.Compare(strTypeName,"EASendMail.HeaderItem") != 0)
			{
				throw new System.InvalidCastException("Parameter is invalid class type, object type must be HeaderItem.");
			}
			
			base.Insert(index,value);
		}

		public override void AddRange(ICollection c)
		{
			// Every element is checked before the base call, so one bad element leaves the
			// collection unchanged instead of half-filled.
			foreach(object oItem in c)
			{
				string strTypeName = oItem.GetType().ToString();
	
				if(String.Compare(strTypeName,"EASendMail.HeaderItem") != 0)
				{
					throw new System.InvalidCastException("Parameter is invalid class type, object type must be HeaderItem.");
				}
			}

			base.AddRange(c);
		}

		public override void InsertRange(int index,ICollection c)
		{
			foreach(object oItem in c)
			{
				string strTypeName = oItem.GetType().ToString();
	
				if(String.Compare(strTypeName,"EASendMail.HeaderItem") != 0)
				{
					throw new System.InvalidCastException("Parameter is invalid class type, object type must be HeaderItem.");
				}
			}

			base.InsertRange(index,c);
		}

		public override void SetRange(int index,ICollection c)
		{
			foreach(object oItem in c)
			{
				string strTypeName = oItem.GetType().ToString();
	
				if(String.Compare(strTypeName,"EASendMail.HeaderItem") != 0)
				{
					throw new System.InvalidCastException("Parameter is invalid class type, object type must be HeaderItem.");
				}
			}

			base.SetRange(index,c);
		}

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            int i = 0;
            int count = Count;
            for (i = 0; i < count; i++)
			{
                HeaderItem hi = this[i] as HeaderItem;
                // Items with an empty value are left out of the output unless ShowAnyway is set.
                // This lets a caller keep a placeholder field without emitting a bare "Key: "
                // line.
                if (hi.HeaderValue.Length > 0 || hi.ShowAnyway)
                {
				    sb.Append(hi.ToString());
				    sb.Append(MimeUtils.NewLine);
                }
			}
			return sb.ToString();
        }

        public string ToString(int startIndex, int endIndex)
        {
            StringBuilder sb = new StringBuilder();
            // startIndex is inclusive and endIndex is exclusive. For example, (0, 2) renders items
            // 0 and 1, still skipping empty ones.
            for (int i = startIndex; i < endIndex; i++)
            {
                HeaderItem hi = this[i] as HeaderItem;
                if (hi.HeaderValue.Length > 0 || hi.ShowAnyway)
                {
                    sb.Append(hi.ToString());
                    sb.Append(MimeUtils.NewLine);
                }
            }
            return sb.ToString();
        }


		public HeaderCollection Copy()
		{
			int i = 0;
			int count = Count;

			HeaderCollection oCol = new HeaderCollection();

			for(i = 0; i < count;i++)
			{
				HeaderItem oItem = this[i] as HeaderItem;
				// Each item is copied with HeaderItem.Copy, so changing a value in the copy does
				// not affect this collection.
				oCol.Add(oItem.Copy());
			}

			return oCol;
		}

		public void ReplaceHeader(HeaderItem item)
		{
			int i = 0;
			int count = Count;
	
			for(i = 0; i < count; i++)
			{
				HeaderItem oItem = this[i] as HeaderItem;

				// Only the first field whose key matches, ignoring case, is updated. Its position
				// and the casing of its original key are kept. If no key matches, the item is
				// appended.
				if(String.Compare(item.HeaderKey,oItem.HeaderKey,true) == 0)
				{					
					oItem.HeaderValue = item.HeaderValue;
					return;
				}
			}

			Add(item);
		}

		public void ReplaceHeader(string headerKey,string headerValue)
		{
			int i = 0;
			int count = Count;
	
			for(i = 0; i < count; i++)
			{
				HeaderItem oItem = this[i] as HeaderItem;

				if(String.Compare(oItem.HeaderKey, headerKey, true) == 0)
				{
					oItem.HeaderValue = headerValue;
					return;
				}
			}

			Add(headerKey, headerValue);
		}

		public void ReplaceHeader(string keyvalue)
		{
			// The string is parsed first so that its key can be compared. If no field matches, Add
			// re-parses the same string.
			HeaderItem oTargetItem = new HeaderItem(keyvalue);
			
			int i = 0;
			int count = Count;
	
			for(i = 0; i < count; i++)
			{
				HeaderItem oItem = this[i] as HeaderItem;

				if(String.Compare(oTargetItem.HeaderKey, oItem.HeaderKey, true) == 0)
				{
					oItem.HeaderValue = oTargetItem.HeaderValue;
					return;
				}
			}

			Add(keyvalue);
		}
		
		public int SearchKey(string headerKey)
		{
			// Returns -1 when no key matches. When keys are repeated, only the first match is
			// reported.
			int index = -1;
			int i = 0;
			int count = Count;

			for(i = 0; i < count; i++)
			{
				HeaderItem oItem = this[i] as HeaderItem;

				if(String.Compare(oItem.HeaderKey, headerKey, true) == 0)
				{
					index = i;
					break;
				}
			}

			return index;
		}

		public void RemoveKey(string headerKey)
		{
			int index = SearchKey(headerKey);
			// Removes only the first matching field; any later fields with the same key stay in
			// the list.
			if(index != -1)
				RemoveAt(index);
		}

		public string GetValueOfKey(string headerKey)
		{
			// A missing key gives an empty string, which looks the same as a field that is present
			// with an empty value.
			string sVal = "";

			int index = SearchKey(headerKey);
			
			if(index != -1)
			{
				HeaderItem oItem = this[index] as HeaderItem;
				sVal = oItem.HeaderValue;
			}
			return sVal;
		}
    }
}
