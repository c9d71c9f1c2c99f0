/*
 * Holds one mail address with an optional display name, an optional extra SMTP parameter and a
 * certificate. It is built from separate parts, or by splitting a string at its last '<', which an
 * implicit conversion from string also uses. The setters trim the surrounding quote, bracket and
 * whitespace characters and strip CR and LF. The address is stored after
 * AddressUtility.ConvertFromIDNString, and the output methods render it as a display header, an
 * encoded header or an SMTP RCPT TO command.
 */
using System;

namespace EASendMail
{
    /// <summary>
    /// MailAddress class
    /// </summary>
    public sealed class MailAddress
    {
		internal object Tag
		{
			get
			{
				return m_tag;
			}
			set
			{
				m_tag = value;
			}
		}

        public MailAddress(string name,string address)
		{
			Name = name;
			Address = address;
		}
		public MailAddress(string address)
		{
			string sName = "";
			string sAddress = "";

			// The last '<' is used, so a '<' inside the display name does not cut it short. For
			// example, '"N" <x>' gives the name '"N" ' and the address 'x>'. The Name and Address
			// setters then trim these to N and x.
			int idx = address.LastIndexOf("<");

			if(idx == -1)
			{
				sAddress = address;
			}
			else
			{
				sAddress = address.Substring(idx + 1);
				sName = address.Substring(0,idx);
			}		

			Name = sName;
			Address = sAddress;
		}

		public static implicit operator MailAddress(string v)
		{
			return new MailAddress(v);
		}

        public string GetAddressDomain()
        {
            string strDomain = "";

            // The domain is everything after the last '@'. An address without '@' gives an empty
            // string.
            int idx = m_strAddress.LastIndexOf("@");
            if (idx != -1)
            {
                strDomain = m_strAddress.Substring(idx + 1);
            }

            return strDomain;
        }
		/// <summary>
		/// Recipient mail additional parameter, this customer additional parameter should follow RFC2821
		/// </summary>
		public string Additional
		{
			get
			{
				return m_strAdditional;
			}
			set
			{
				if(value == null)
				{
					throw new ArgumentNullException("Name");
				}
				// CR and LF are removed because this text is placed on the RCPT TO command line,
				// and a line break there would end the command early.
				m_strAdditional = value.Trim().Replace("\r", "").Replace("\n", "");
			}
		}
		/// <summary>
		/// Display name for recipient
		/// </summary>
		public string Name
		{
			get
			{
				return m_strName;
			}
			set
			{
				if(value == null)
				{
					throw new ArgumentNullException("Name");
				}
				// The name is trimmed of quotes, angle brackets and whitespace from both ends,
				// which clears the pieces left over from the string-splitting constructor.
				m_strName = value.Trim(s_strTrimChar);
			}
		}
		/// <summary>
		/// Mail address for recipient
		/// </summary>
		public string Address
		{
			get
			{
				return m_strAddress;
			}
			set
			{
				if(value == null)
				{
					throw new ArgumentNullException("Address");
				}
				// The address is trimmed of angle brackets and whitespace, inner CR and LF are
				// removed, and the result is then passed through
				// AddressUtility.ConvertFromIDNString before it is stored.
				m_strAddress = AddressUtility.ConvertFromIDNString(value.Trim(s_strAddressTrimChar).Replace("\r", "").Replace("\n", ""));
			}
		}

        public string UnicodeAddress
        {
            get
            {
                return AddressUtility.ConvertToIDNString(m_strAddress);
            }
        }

		public Certificate Certificate
		{
			get
			{
				return m_cert;
			}
			set
			{
				m_cert = value;
			}
		}

        public MailAddress Copy()
		{
			MailAddress oAddr = new MailAddress(m_strName,m_strAddress);
			oAddr.Certificate = m_cert;
			// Copy assigns the same Certificate and Tag objects to the new address, and Additional
			// passes through its setter again.
			oAddr.Additional = Additional;
			oAddr.Tag = Tag;
            return oAddr;
		}

		public string ToRcptToString()
		{
			// Without an extra parameter the command is just "RCPT TO:<address>" followed by CRLF.
			// Otherwise the parameter follows the closing bracket after one space.
			if(m_strAdditional.Length == 0)
			{
				return string.Format("RCPT TO:<{0}>\r\n", m_strAddress);
			}
			
			return string.Format("RCPT TO:<{0}> {1}\r\n", m_strAddress,m_strAdditional);
		}

		public override string ToString()
		{
			// A non-empty name is quoted as-is with no escaping, and an empty name leaves only the
			// bracketed address.
			if(m_strName.Length != 0)
			{
				return string.Format("\"{0}\" <{1}>",m_strName,m_strAddress);
			}
			return string.Format("<{0}>", m_strAddress);
		}

		public string ToEncodedString(HeaderEncodingType encodingType,string charset)
		{
			if(m_strName.Length != 0)
			{
				// Only the display name is passed through MimeUtils.EncodeHeader with the given
				// charset and encoding. The address part is written unchanged.
				return string.Format("\"{0}\" <{1}>",MimeUtils.EncodeHeader(m_strName,charset,encodingType),m_strAddress);
			}
			return string.Format("<{0}>", m_strAddress);
		}

		private object m_tag = null;

		private string m_strName = "";
		private string m_strAddress = "";
		private Certificate m_cert = new Certificate();
        private string m_strAdditional = "";

        /// <summary>
        /// The name also loses single and double quotes. The address trim set leaves quotes alone.
        /// </summary>
        static private char[] s_strTrimChar = { '\'', '<', '>', '\"', ' ', '\t', '\r', '\n' };
        static private char[] s_strAddressTrimChar = { '<', '>', ' ', '\t', '\r', '\n' };

    }
}
