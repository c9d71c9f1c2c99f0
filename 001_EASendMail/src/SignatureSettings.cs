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
		private string m_clientCertificatFile = "";

		/// <summary>
		/// Client certificate file password
		/// </summary>
		private string m_clientCertificatFilePwd = "";

		/// <summary>
		/// Client certificate store
		/// </summary>
		private string m_clientCertificatStore = "";

		/// <summary>
		/// Client certificate store name
		/// </summary>
		private string m_clientCertificatStoreName = "";

		/// <summary>
		/// Client certificate subject name
		/// </summary>
		private string m_clientCertificatSubjectName = "";


		/// <summary>
		/// Domain name
		/// </summary>
		private string m_sDomain = "";

		/// <summary>
		/// Second signature domain name
		/// </summary>
		private string m_sDKIMDomain = "";

		/// <summary>
		/// Selector
		/// </summary>
		private string m_sSelector = "";

		/// <summary>
		/// Second signature selector
		/// </summary>
		private string m_sDKIMSelector = "";

		/// <summary>
		///  Second signature certificate file
		/// </summary>
		private string m_DKIMcertificatFile = "";

		/// <summary>
		/// Second signature certificate file password
		/// </summary>
		private string m_DKIMcertificatFilePwd = "";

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
				m_sCanonicalization = value;;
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
				return m_clientCertificatFile;
			}
			set
			{
				m_clientCertificatFile = value;
			}
		}

		/// <summary>
		/// Password of client certificate file
		/// </summary>
		public string PfxPassword
		{
			get
			{
				return m_clientCertificatFilePwd;
			}
			set
			{
				m_clientCertificatFilePwd = value;
			}
		}

		/// <summary>
		/// Client certificate store
		/// </summary>
		public string CertStore
		{
			get
			{
				return m_clientCertificatStore;
			}
			set
			{
				m_clientCertificatStore = value;
			}
		}

		/// <summary>
		/// Client certificate store name
		/// </summary>
		public string CertStoreName
		{
			get
			{
				return m_clientCertificatStoreName;
			}
			set
			{
				m_clientCertificatStoreName = value;
			}
		}

		/// <summary>
		/// Client certificate subject name
		/// </summary>
		public string CertSubjectName
		{
			get
			{
				return m_clientCertificatSubjectName;
			}
			set
			{
				m_clientCertificatSubjectName = value;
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
			get 
			{
				if (0 == m_sDKIMDomain.Length)
				{
					return m_sDomain;
				}
				return m_sDKIMDomain;
			}
			set { m_sDKIMDomain = value; }
		}

		/// <summary>
		/// Second signature selector, if it is empty, the object will use the default selector
		/// </summary>
		public string DomainKeySelector
		{
			get 
			{ 
				if (0 == m_sDKIMSelector.Length)
				{
					return m_sSelector;
				}
				return m_sDKIMSelector; 
			}
			set { m_sDKIMSelector = value; }
		}


		/// <summary>
		/// Second signature certificate file, if it is empty, the object will uses default certificate setting.
		/// </summary>
		public string DomainKeyPfxPath
		{
			get 
			{ 
				if (0 == m_DKIMcertificatFile.Length)
				{
					return m_clientCertificatFile;
				}

				return m_DKIMcertificatFile;
			}
			set { m_DKIMcertificatFile = value; }
		}

		/// <summary>
		/// Password of second signature certificate file
		/// </summary>
		public string DomainKeyPfxPassword
		{
			get 
			{
				if (0 == m_DKIMcertificatFilePwd.Length)
				{
                    return m_clientCertificatFilePwd;
				}
				return m_DKIMcertificatFilePwd;
			}
			set { m_DKIMcertificatFilePwd = value; }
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
			return Parse(strDomainKeys, "");
		}

		/// <summary>
		/// Read signature settings from a header string, construct a SignatureSettings object.
		/// </summary>
		/// <param name="strDomainKeys">DomainKey string</param>
		/// <param name="strDKIMid">suffix appended to each setting name</param>
		/// <returns>SignatureSettings object</returns>
		public static SignatureSettings Parse(string strDomainKeys, string strDKIMid)
		{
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
				oHeaders = ByteCursor.Advance(oHeaders, 3);
			}

			MimeUtils.ReadHeaderByName(oHeaders, "dk_s" + strDKIMid, ref strSelector, ref start, ref end);
			oDomainKeys.m_sSelector = strSelector;

			MimeUtils.ReadHeaderByName(oHeaders, "dk_d" + strDKIMid, ref strDomain, ref start, ref end);
			oDomainKeys.m_sDomain = strDomain;

			MimeUtils.ReadHeaderByName(oHeaders, "PFXPath" + strDKIMid, ref strPfxPath, ref start, ref end);
			oDomainKeys.m_clientCertificatFile = strPfxPath;

			MimeUtils.ReadHeaderByName(oHeaders, "PFXPassword" + strDKIMid, ref strPfxPassword, ref start, ref end);
			oDomainKeys.m_clientCertificatFilePwd = strPfxPassword;

			MimeUtils.ReadHeaderByName(oHeaders, "CertStore" + strDKIMid, ref strCertStore, ref start, ref end);
			oDomainKeys.m_clientCertificatStore = strCertStore;

			MimeUtils.ReadHeaderByName(oHeaders, "CertStoreName" + strDKIMid, ref strCertStoreName, ref start, ref end);
			oDomainKeys.m_clientCertificatStoreName = strCertStoreName;

			MimeUtils.ReadHeaderByName(oHeaders, "CertSubjectName" + strDKIMid, ref strCertSubjectName, ref start, ref end);
			oDomainKeys.m_clientCertificatSubjectName = strCertSubjectName;

			MimeUtils.ReadHeaderByName(oHeaders, "DKIM" + strDKIMid, ref strDkim, ref start, ref end);
			oDomainKeys.m_bEnableDKIM = (0 != string.Compare(strDkim, "no", true));

			MimeUtils.ReadHeaderByName(oHeaders, "DomainKey" + strDKIMid, ref strDomainKey, ref start, ref end);
			oDomainKeys.m_bEnableDomainKey = (0 != string.Compare(strDomainKey, "no", true));

			MimeUtils.ReadHeaderByName(oHeaders, "method" + strDKIMid, ref strMethod, ref start, ref end);
			oDomainKeys.m_sCanonicalization = strMethod;

			MimeUtils.ReadHeaderByName(oHeaders, "SignPart" + strDKIMid, ref strSignPart, ref start, ref end);
			oDomainKeys.m_bSignPart = false;
			try
			{
				oDomainKeys.m_bSignPart = (int.Parse(strSignPart) > 0);
			}
			catch(Exception /*ep*/)
			{
				oDomainKeys.m_bSignPart = false;
			}

			MimeUtils.ReadHeaderByName(oHeaders, "SignedHeader" + strDKIMid, ref strSignedHeader, ref start, ref end);
			oDomainKeys.m_sHeaders = strSignedHeader;

			MimeUtils.ReadHeaderByName(oHeaders, "SignLength" + strDKIMid, ref strSignLength, ref start, ref end);
			oDomainKeys.m_iSignLength = 0;
			try
			{
				oDomainKeys.m_iSignLength = int.Parse(strSignLength);
			}
			catch(Exception /*ep*/)
			{
				oDomainKeys.m_iSignLength = 0;
			}

			MimeUtils.ReadHeaderByName(oHeaders, "dkm_s" + strDKIMid, ref strDkmSelector, ref start, ref end);
			oDomainKeys.m_sDKIMSelector = strDkmSelector;

			MimeUtils.ReadHeaderByName(oHeaders, "dkm_d" + strDKIMid, ref strDkmDomain, ref start, ref end);
			oDomainKeys.m_sDKIMDomain = strDkmDomain;

			MimeUtils.ReadHeaderByName(oHeaders, "dkmPFXPath" + strDKIMid, ref strDkmPfxPath, ref start, ref end);
			oDomainKeys.m_DKIMcertificatFile = strDkmPfxPath;

			MimeUtils.ReadHeaderByName(oHeaders, "dkmPFXPassword" + strDKIMid, ref strDkmPfxPassword, ref start, ref end);
			oDomainKeys.m_DKIMcertificatFilePwd = strDkmPfxPassword;

			return oDomainKeys;
		}
	}
}
