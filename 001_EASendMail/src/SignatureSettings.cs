using System;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace EASendMail
{
	/// <summary>
	/// Encapsulates DomainKeys and DKIM signature settings
	/// </summary>
	/// <remarks>
	/// <para>
	///	If you do not specify separate certificate settings for the second signature, 
	///	the default certificate settings are used.
	/// </para>
	/// </remarks>
	internal sealed class SignatureSettings
	{
		/// <summary>
		/// Digitally signing with DomainKey header
		/// </summary>
		private bool m_bEnableDomainKey = true;

		/// <summary>
		/// Digitally siging with DKIM header
		/// </summary>
		private bool m_bEnableDKIM = true;

		/// <summary>
		/// Hash algorithm : nofws, relaxed or simple
		/// </summary>
		private string m_sCanonicalization = "nofws";

		/// <summary>
		/// Certificate file
		/// </summary>
		private string m_clientCertificateFile = "";

		/// <summary>
		/// Client certificate file password
		/// </summary>
		private string m_clientCertificateFilePwd = "";

		/// <summary>
		/// Client certificate store
		/// </summary>
		private string m_clientCertificateStore = "";

		/// <summary>
		/// Client certificate store name
		/// </summary>
		private string m_clientCertificateStoreName = "";

		/// <summary>
		/// Client certificate subject name
		/// </summary>
		private string m_clientCertificateSubjectName = "";


		/// <summary>
		/// Domain name
		/// </summary>
		private string m_sDomain = "";

		/// <summary>
		/// Second signature domain name
		/// </summary>
		private string m_sDomainKeyDomain = "";

		/// <summary>
		/// Selector
		/// </summary>
		private string m_sSelector = "";

		/// <summary>
		/// Second signature selector
		/// </summary>
		private string m_sDomainKeySelector = "";

		/// <summary>
		///  Second signature certificate file
		/// </summary>
		private string m_domainKeyCertificateFile = "";

		/// <summary>
		/// Second signature certificate file password
		/// </summary>
		private string m_domainKeyCertificateFilePwd = "";

		/// <summary>
		/// Signed part headers, seperate with ':'
		/// </summary>
		private string m_sHeaders = "";

		/// <summary>
		/// Sign part value in the message
		/// </summary>
		private bool m_bSignPart = false;

		/// <summary>
		/// Sign length
		/// </summary>
		private int m_iSignLength = 0;

		/// <summary>
		/// Construct default SignatureSettings object
		/// </summary>
		public SignatureSettings()
		{
		}
		
		/// <summary>
		/// Canonicalization Method
		/// </summary>
        public string CanonicalizationMethod
		{
			get
			{
				return m_sCanonicalization;
			}
			set
			{
				m_sCanonicalization = value;
			}
		}

		/// <summary>
		/// Signature domain
		/// </summary>
		public string DkimDomain
		{
			get
			{
				return m_sDomain;
			}
			set
			{
				m_sDomain = value;
			}
		}

		/// <summary>
		/// Signature selector
		/// </summary>
		public string DkimSelector
		{
			get
			{
				return m_sSelector;
			}
			set
			{
				m_sSelector = value;
			}
		}

		/// <summary>
		/// Specify client certifiacte file
		/// </summary>
		public string PfxPath
		{
			get
			{
				return m_clientCertificateFile;
			}
			set
			{
				m_clientCertificateFile = value;
			}
		}

		/// <summary>
		/// Password of client certificate file
		/// </summary>
		public string PfxPassword
		{
			get
			{
				return m_clientCertificateFilePwd;
			}
			set
			{
				m_clientCertificateFilePwd = value;
			}
		}

		/// <summary>
		/// Client certificate store
		/// </summary>
		public string CertStore
		{
			get
			{
				return m_clientCertificateStore;
			}
			set
			{
				m_clientCertificateStore = value;
			}
		}

		/// <summary>
		/// Client certificate store name
		/// </summary>
		public string CertStoreName
		{
			get
			{
				return m_clientCertificateStoreName;
			}
			set
			{
				m_clientCertificateStoreName = value;
			}
		}

		/// <summary>
		/// Client certificate subject name
		/// </summary>
		public string CertSubjectName
		{
			get
			{
				return m_clientCertificateSubjectName;
			}
			set
			{
				m_clientCertificateSubjectName = value;
			}
		}

		/// <summary>
		/// Digitally signing with DKIM header
		/// </summary>
		public bool DkimEnabled
		{
			get
			{
				return m_bEnableDKIM;
			}
			set
			{
				m_bEnableDKIM = value;
			}
		}

		/// <summary>
		/// Digitally signing with DomainKey header
		/// </summary>
		public bool DomainKeyEnabled
		{
			get
			{
				return m_bEnableDomainKey;
			}
			set
			{
				m_bEnableDomainKey = value;
			}
		}

		/// <summary>
		/// Second signature domain, if it is empty, the object will use the default domain
		/// </summary>
		public string DomainKeyDomain
		{
			// Fallback is decided each time the getter runs, so later changes to DkimDomain show
			// through while this stays empty. Assigning null here makes the getter throw, because
			// it reads Length.
			get 
			{
				if (0 == m_sDomainKeyDomain.Length)
				{
					return m_sDomain;
				}
				return m_sDomainKeyDomain;
			}
			set { m_sDomainKeyDomain = value; }
		}

		/// <summary>
		/// Second signature selector, if it is empty, the object will use the default selector
		/// </summary>
		public string DomainKeySelector
		{
			get 
			{ 
				if (0 == m_sDomainKeySelector.Length)
				{
					return m_sSelector;
				}
				return m_sDomainKeySelector; 
			}
			set { m_sDomainKeySelector = value; }
		}


		/// <summary>
		/// Second signature certificate file, if it is empty, the object will uses default certificate setting.
		/// </summary>
		public string DomainKeyPfxPath
		{
			// Only the path, password, domain and selector fall back. There is no second-signature
			// certificate store or subject, so those come only from the CertStore properties.
			get 
			{ 
				if (0 == m_domainKeyCertificateFile.Length)
				{
					return m_clientCertificateFile;
				}

				return m_domainKeyCertificateFile;
			}
			set { m_domainKeyCertificateFile = value; }
		}

		/// <summary>
		/// Password of second signature certificate file
		/// </summary>
		public string DomainKeyPfxPassword
		{
			// This falls back on its own emptiness, not the path's. A separate DomainKeyPfxPath
			// with an empty password therefore pairs with PfxPassword.
			get 
			{
				if (0 == m_domainKeyCertificateFilePwd.Length)
				{
                    return m_clientCertificateFilePwd;
				}
				return m_domainKeyCertificateFilePwd;
			}
			set { m_domainKeyCertificateFilePwd = value; }
		}

		/// <summary> 
		///  Header fields to be signed. Use a colon as a separator
        /// e.g. Subject:From:To
		/// </summary>
		public string SignedHeaders
		{
			get 
			{ 
				return m_sHeaders; 
			}
			set 
			{ 
				m_sHeaders = value; 
			}
		}
		
		/// <summary>
		/// Flag indicating whether only part of the body is signed
		/// </summary>
		public bool SignPartial
		{
			get 
			{
				return m_bSignPart;
			}
			set 
			{ 
				m_bSignPart = value;
			}
		}
		/// <summary>
		/// Number of bytes to sign 
		/// </summary>
        /// <value>Number as integer</value>
        /// <remarks>
        /// You have to set SignPartial to TRUE if you want to sign message part specified by SignLength property.
        /// </remarks>
        public int SignLength
		{
			get 
			{
				return m_iSignLength;
			}
			set 
			{
				m_iSignLength = value;
			}
		}

		/// <summary>
		/// Read signature settings from a header string, construct a SignatureSettings object.
		/// </summary>
		/// <param name="strDomainKeys">DomainKey string</param>
		/// <returns>SignatureSettings object</returns>
		public static SignatureSettings Parse(string strDomainKeys)
		{
			// An empty suffix reads the plain setting names, such as "dk_s".
			return Parse(strDomainKeys, "");
		}

		/// <summary>
		/// Read signature settings from a header string, construct a SignatureSettings object.
		/// </summary>
		/// <param name="strDomainKeys">DomainKey string</param>
		/// <param name="strSuffix">suffix appended to each setting name</param>
		/// <returns>SignatureSettings object</returns>
		public static SignatureSettings Parse(string strDomainKeys, string strSuffix)
		{
			// With a suffix such as "2", each name becomes, for example, "dk_s2", so one header
			// string can carry several setting sets.
			SignatureSettings oDomainKeys = new SignatureSettings();
			ByteCursor oHeaders = (ByteCursor)strDomainKeys;
			string strSelector = "";
			string strDomain = "";
			string strSignedHeader = "";
			string strPfxPath = "";
			string strPfxPassword = "";
			string strDkim = "";
			string strCertStore = "";
			string strCertStoreName = "";
			string strCertSubjectName = "";
			string strSignPart = "";
			string strDkmSelector = "";
			string strDkmDomain = "";
			string strSignLength = "";
			string strMethod = "nofws";
			string strDkmPfxPath = "";
			string strDkmPfxPassword = "";
			string strDomainKey = "";
			int start = 0;
			int end = 0;

			// skip UTF-8 byte order mark
			if (oHeaders.Length > 3 && oHeaders.ByteAt(0) == 0xEF && oHeaders.ByteAt(1) == 0xBB && oHeaders.ByteAt(2) == 0xBF)
			{
				// The mark is dropped only when at least one byte follows it, so a header of
				// exactly three BOM bytes is read unchanged.
				oHeaders = ByteCursor.Advance(oHeaders, 3);
			}

			MimeUtils.ReadHeaderByName(oHeaders, "dk_s" + strSuffix, ref strSelector, ref start, ref end);
			oDomainKeys.m_sSelector = strSelector;

			MimeUtils.ReadHeaderByName(oHeaders, "dk_d" + strSuffix, ref strDomain, ref start, ref end);
			oDomainKeys.m_sDomain = strDomain;

			MimeUtils.ReadHeaderByName(oHeaders, "PFXPath" + strSuffix, ref strPfxPath, ref start, ref end);
			oDomainKeys.m_clientCertificateFile = strPfxPath;

			MimeUtils.ReadHeaderByName(oHeaders, "PFXPassword" + strSuffix, ref strPfxPassword, ref start, ref end);
			oDomainKeys.m_clientCertificateFilePwd = strPfxPassword;

			MimeUtils.ReadHeaderByName(oHeaders, "CertStore" + strSuffix, ref strCertStore, ref start, ref end);
			oDomainKeys.m_clientCertificateStore = strCertStore;

			MimeUtils.ReadHeaderByName(oHeaders, "CertStoreName" + strSuffix, ref strCertStoreName, ref start, ref end);
			oDomainKeys.m_clientCertificateStoreName = strCertStoreName;

			MimeUtils.ReadHeaderByName(oHeaders, "CertSubjectName" + strSuffix, ref strCertSubjectName, ref start, ref end);
			oDomainKeys.m_clientCertificateSubjectName = strCertSubjectName;

			MimeUtils.ReadHeaderByName(oHeaders, "DKIM" + strSuffix, ref strDkim, ref start, ref end);
			// Anything but "no", compared without case, leaves DKIM on. That includes an empty or
			// missing value. "No" disables it; "false" does not.
			oDomainKeys.m_bEnableDKIM = (0 != string.Compare(strDkim, "no", true));

			MimeUtils.ReadHeaderByName(oHeaders, "DomainKey" + strSuffix, ref strDomainKey, ref start, ref end);
			oDomainKeys.m_bEnableDomainKey = (0 != string.Compare(strDomainKey, "no", true));

			// strMethod starts as "nofws", so that value stays whenever the reader leaves the
			// string untouched. No check limits it to nofws, relaxed or simple.
			MimeUtils.ReadHeaderByName(oHeaders, "method" + strSuffix, ref strMethod, ref start, ref end);
			oDomainKeys.m_sCanonicalization = strMethod;

			MimeUtils.ReadHeaderByName(oHeaders, "SignPart" + strSuffix, ref strSignPart, ref start, ref end);
			// Only a positive integer turns partial signing on. "1" gives true. "0", "-3", "yes",
			// an empty value and out-of-range numbers all give false, because the parse exceptions
			// are caught.
			oDomainKeys.m_bSignPart = false;
			try
			{
				oDomainKeys.m_bSignPart = (int.Parse(strSignPart) > 0);
			}
			catch(Exception /*ep*/)
			{
				oDomainKeys.m_bSignPart = false;
			}

			MimeUtils.ReadHeaderByName(oHeaders, "SignedHeader" + strSuffix, ref strSignedHeader, ref start, ref end);
			oDomainKeys.m_sHeaders = strSignedHeader;

			// This is parsed independently of SignPart, so "SignLength: 1024" with no SignPart
			// keeps 1024 while SignPartial stays false. A negative number is stored as given.
			// Non-numeric or empty input gives 0.
			MimeUtils.ReadHeaderByName(oHeaders, "SignLength" + strSuffix, ref strSignLength, ref start, ref end);
			oDomainKeys.m_iSignLength = 0;
			try
			{
				oDomainKeys.m_iSignLength = int.Parse(strSignLength);
			}
			catch(Exception /*ep*/)
			{
				oDomainKeys.m_iSignLength = 0;
			}

			// The second-signature values are stored raw. When they are empty, the DomainKey
			// getters fall back to the first signature's values.
			MimeUtils.ReadHeaderByName(oHeaders, "dkm_s" + strSuffix, ref strDkmSelector, ref start, ref end);
			oDomainKeys.m_sDomainKeySelector = strDkmSelector;

			MimeUtils.ReadHeaderByName(oHeaders, "dkm_d" + strSuffix, ref strDkmDomain, ref start, ref end);
			oDomainKeys.m_sDomainKeyDomain = strDkmDomain;

			MimeUtils.ReadHeaderByName(oHeaders, "dkmPFXPath" + strSuffix, ref strDkmPfxPath, ref start, ref end);
			oDomainKeys.m_domainKeyCertificateFile = strDkmPfxPath;

			MimeUtils.ReadHeaderByName(oHeaders, "dkmPFXPassword" + strSuffix, ref strDkmPfxPassword, ref start, ref end);
			oDomainKeys.m_domainKeyCertificateFilePwd = strDkmPfxPassword;

			return oDomainKeys;
		}
	}
}
