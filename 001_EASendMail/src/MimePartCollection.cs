/*
 * Keeps the MIME parts of a message in order and accepts only objects whose exact runtime type is
 * MimePart or Attachment. Single adds, inserts and indexer writes are checked. AddRange,
 * InsertRange and SetRange always throw NotSupportedException, so parts can only be added one at a
 * time. ExistSource and ExistAttachment find the first part whose Source or Name matches a string,
 * ignoring case, and return -1 when none does.
 */
using System;
using System.Collections;

namespace EASendMail
{
	/// <summary>
	/// This is a mime parts collection class
	/// </summary>
    public sealed class MimePartCollection : ArrayList
    {
		public MimePartCollection()
		{
		}

		public override int Add(object value)
		{
			// The test compares exact type names, so any other type is rejected with
			// InvalidCastException. A null value throws NullReferenceException from GetType.
			string strTypeName = value.GetType().ToString();
	
			if((strTypeName != "EASendMail.MimePart") && (strTypeName != "EASendMail.Attachment"))
			{
				throw new System.InvalidCastException("Parameter is invalid class type, object type must be MimePart or Attachment.");
			}
			
			return base.Add(value);
		}

		/// <summary>
		/// The typed overloads skip the name check because the compiler has already fixed the
		/// argument type.
		/// </summary>
		public int Add(MimePart value)
		{
			return base.Add(value);
		}

		public int Add(Attachment value)
		{
			return base.Add(value);
		}

		public override void Insert(int index,object value)
		{
			string strTypeName = value.GetType().ToString();
	
			if((strTypeName != "EASendMail.MimePart") && (strTypeName != "EASendMail.Attachment"))
			{
				throw new System.InvalidCastException("Parameter is invalid class type, object type must be MimePart or Attachment.");
			}
			
			base.Insert(index,value);
		}

		public override void AddRange(ICollection c)
		{
			// Bulk operations always throw, which leaves single-item adds as the only way in.
			throw new System.NotSupportedException();
		}

		public override void InsertRange(int index,ICollection c)
		{
			throw new System.NotSupportedException();
		}
        /// <summary>
        /// MimePart
        /// </summary>
        public override object this[int index]
        {
            get
            {
                return base[index];
            }
            set
            {
                string strTypeName = value.GetType().ToString();
    
                if((strTypeName != "EASendMail.MimePart")&&(strTypeName != "EASendMail.Attachment"))
                {
                    throw new System.InvalidCastException("Parameter is invalid class type, object type must be MimePart or Attachment.");
                }
                
                base[index] = value;
            }
        }

		/// <summary>
		/// Check if a source file exist
		/// </summary>
		public int ExistSource(string source)
		{
			int index = -1;
			int i = 0;
			int count = Count;

			// An empty source returns -1 straight away, so parts whose Source is empty are never
			// reported as matching.
			if(source.Length == 0)
				return index;

			for(i = 0; i < count; i++)
			{
				MimePart oPart = this[i] as MimePart;

				if(String.Compare(source,oPart.Source,true) == 0)
				{
					index = i;
					break;
				}
			}

			return index;
		}

		/// <summary>
		/// Check if a attachment name is existing
		/// </summary>
		public int ExistAttachment(string fileName)
		{
			int index = -1;
			int i = 0;
			int count = Count;

			for(i = 0; i < count; i++)
			{
				MimePart oPart = this[i] as MimePart;

                // The comparison ignores case, so names that differ only in case count as the same
                // attachment. The first match wins.
                if (String.Compare(fileName, oPart.Name, true) == 0)
				{
					index = i;
					break;
				}
			}

			return index;
		}

		public override void SetRange(int index,ICollection c)
		{
			throw new System.NotSupportedException();
		}
    }
}
