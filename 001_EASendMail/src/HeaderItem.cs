/*
 * Represents one mail header field as a trimmed key and a value that can be written as a single
 * "Key: Value" entry. The setters enforce the format: the key can't be empty or contain CR or LF.
 * The value is trimmed at both ends, and any inner line break is made into a folded continuation
 * line. Items are built from a raw "Key: value" string, from separate parts, or by an implicit
 * conversion from string. SubValue reads parts of the value through MimeUtils.
 */
using System;
using System.Text;

namespace EASendMail
{
	/// <summary>
	/// This is a header item class
	/// </summary>
    public sealed class HeaderItem
    {
		public HeaderItem(string keyvalue)
		{
			// The split is at the first colon, so later colons stay in the value. For example, "X:
			// a:b" gives the key "X" and the value "a:b". A string without a colon throws
			// ArgumentNullException.
			int idx = keyvalue.IndexOf(":");
			if(idx == -1)
			{
				throw new System.ArgumentNullException("HeaderItem","Invalid header string!");
			}
			
			HeaderKey = keyvalue.Substring(0,idx);
			HeaderValue = keyvalue.Substring(idx + 1);
		}

		public HeaderItem(string headerKey,string headerValue)
		{
			HeaderKey = headerKey;
			HeaderValue = headerValue;
		}

		public HeaderItem(string headerKey,string headerValue,bool showAnyway)
		{
			HeaderKey = headerKey;
			HeaderValue = headerValue;
			ShowAnyway = showAnyway;
		}

		/// <summary>
		/// This lets a plain "Key: value" string be used wherever a HeaderItem is expected. It
		/// applies the same parsing as the constructor and throws the same exception when there is
		/// no colon.
		/// </summary>
		public static implicit operator HeaderItem(string v)
		{
			return new HeaderItem(v);
		}

		/// <summary>
		/// Header key
		/// </summary>
		public string HeaderKey
		{
			get
			{
				return m_strHeaderKey;
			}
			set
			{
				if(value == null)
				{
					throw new System.ArgumentNullException("HeaderKey");
				}
				else if(value.Trim().Length == 0)
				{
					throw new System.ArgumentNullException("HeaderKey");
				}

				char[] cr = {'\r','\n'};
				// A CR or LF in the key would split the header line, so it is rejected. The check
				// runs before trimming, so it also catches line breaks at the ends of the key.
				if(value.IndexOfAny(cr) != -1)
				{					
					throw new System.Exception("HeaderKey can't contain " + "\\" + "r or " + "\\" +"n .");
				}

				m_strHeaderKey = value.Trim();
			}
		}

		public bool ShowAnyway
		{
			get
			{
				return m_bShowAnyway;
			}
			set
			{
				m_bShowAnyway = value;
			}
		}

		/// <summary>
		/// Header value
		/// </summary>
		public string HeaderValue
		{
			get
			{
				return m_strHeaderValue;
			}
			set
			{
				if(value == null)
				{
					throw new System.ArgumentNullException("HeaderValue");
				}
				char[] trimChar = { ' ', '\t', '\r', '\n' };
				// Spaces, tabs and line breaks are removed only at the ends. Inner line breaks are
				// kept and handled by the loop below.
				string sValue = value.Trim(trimChar);

                StringBuilder sb = new StringBuilder(sValue);
                for (int i = 0; i < sb.Length; i++)
                {
                    // A tab is inserted after each LF that is not already followed by a space or
                    // tab, so the following text becomes a folded continuation line. For example,
                    // "a\r\nb" is stored as "a\r\n\tb". The extra i++ steps over the inserted tab.
                    if (sb[i] == '\n' && i + 1 < sb.Length && sb[i + 1] != ' ' && sb[i + 1] != '\t')
                    {
                        sb.Insert(i + 1, '\t');
                        i++;
                    }
                }

                m_strHeaderValue = sb.ToString();
            }
		}

		public string SubValue(string subKey)
		{
			string valOut = "";

			if(subKey == null)
			{
				// A null subKey asks MimeUtils.GetMainHeaderValue for the value. Otherwise the
				// named parameter is looked up. valOut starts as "", so that is what comes back if
				// neither call sets it.
				MimeUtils.GetMainHeaderValue((ByteCursor)m_strHeaderValue,ref valOut);
			}
			else
			{	// return sub key value base on ';'
				MimeUtils.GetParameterValue((ByteCursor)m_strHeaderValue,subKey,ref valOut);
			}

			return valOut;
		}

		public override string ToString()
		{
			return string.Format("{0}: {1}" , HeaderKey , HeaderValue);
		}

		public HeaderItem Copy()
		{
			// ShowAnyway is copied along with the key and value, so a copy is rendered the same
			// way as the original.
			return new HeaderItem(HeaderKey,HeaderValue,m_bShowAnyway);
		}

		private bool m_bShowAnyway = false;
		private string m_strHeaderKey = "";
		private string m_strHeaderValue = "";
    }
}
