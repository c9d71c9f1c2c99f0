/*
 * Wraps one native certificate context, and optionally the store it came from, through the
 * CryptoInterop calls, loading it from a PFX file, encoded bytes, a certificate file, or a system
 * or LDAP store. Each instance loader first calls Unload, then fills _storeHandle and/or
 * _certHandle, and throws Win32Exception when the handle it needs stays zero. Issuer certificates
 * met while loading are kept as child Certificate objects in _issuerCertificates and are unloaded
 * with their owner. The descriptive properties re-read the native CERT_CONTEXT and its info
 * structure on every call. Unload, reached from Clear, the loaders and the finalizer, frees
 * issuers, may delete the key container, frees the context and then closes the store.
 */
using System;
using System.IO;
using System.Text;
using System.Runtime.InteropServices;
using System.Collections;
using System.ComponentModel;
namespace EASendMail
{
	public sealed class Certificate
	{
		private static readonly int s_digestLength = 16;

		/// <summary>
		/// Find types passed to CertFindCertificateInStore: CERT_FIND_ANY enumerates every
		/// certificate, and CERT_FIND_SUBJECT_STR matches the BSTR search key against subject
		/// names.
		/// </summary>
		public static readonly uint CERT_FIND_ANY = 0u;
		public static readonly uint CERT_FIND_SUBJECT_STR = 524295u;
		public static readonly uint CERT_FIND_SUBJECT_NAME = 131079u;
		private static readonly int CERT_STORE_PROV_LDAP = 16;
		/// <summary>
		/// Added to the location flags when opening a system store; for the LDAP case it replaces
		/// them entirely.
		/// </summary>
		private static readonly int CERT_STORE_OPEN_EXISTING_FLAG = 16384;
		/// <summary>
		/// Used for every file store, and added as a second try when a system or LDAP store refuses
		/// to open with error code 5.
		/// </summary>
		private static readonly uint CERT_STORE_READONLY_FLAG = 32768u;
		private static readonly uint CERT_KEY_PROV_INFO_PROP_ID = 2u;
		/// <summary>
		/// Combined with the key set flag in OnUnloadCertificate so CryptAcquireContextW deletes
		/// the container instead of opening it.
		/// </summary>
		private static readonly uint CRYPT_DELETEKEYSET = 16u;
		/// <summary>
		/// Thrown by LoadEncryptCertAuto when the file store yields no certificate at all.
		/// </summary>
		private static readonly uint CRYPT_E_NOT_FOUND = 2148081668u;

		#region win32

		/// <summary>
		/// The value is passed unchanged as the PFXImportCertStore flags and remembered in
		/// _keyLocation so a later key deletion targets the same key set.
		/// </summary>
		public enum CertificateKeyLocation 
		{
			/// <summary>
			/// machine key set
			/// </summary>
			CRYPT_MACHINE_KEYSET = 0x20,
			/// <summary>
			/// user key set
			/// </summary>
			CRYPT_USER_KEYSET = 0x1000,
		}

		/// <summary>
		/// Cast to uint and used as CertOpenStore flags; the LDAP member is not a location flag but
		/// switches the provider type and drops the location bits.
		/// </summary>
		public enum CertificateStoreLocation
		{
			/// <summary>
			/// Represents the configuration used by the current user. If you use CurrentUser 
			/// and do not specify a StoreName, the search is still performed within a physical 
			/// store. The default store name is MY if not explicitly or implicitly set
			/// </summary>
			CERT_SYSTEM_STORE_CURRENT_USER = 0x00010000,
			/// <summary>
			/// Represents the configuration of the computer itself. If you use LocalMachine 
			/// and do not specify a StoreName, the search is still performed within a physical 
			/// store. The default store name is MY if not explicitly or implicitly set
			/// </summary>
			CERT_SYSTEM_STORE_LOCAL_MACHINE = 0x00020000,
			/// <summary>
			/// Represents the configuration used for a service. If you use CurrentService and 
			/// do not specify a StoreName, the search is still performed within a physical 
			/// store. The default store name is MY if not explicitly or implicitly set
			/// </summary>
			CERT_SYSTEM_STORE_CURRENT_SERVICE = 0x00040000 ,
			/// <summary>
			/// All service stores under HKEY_LOCALMACHINE that do not correspond to current 
			/// running services and the local computer. This search location exists on 
			/// Windows 2000 and above. The returned store handle is a collection, not a 
			/// physical store
			/// </summary>
			CERT_SYSTEM_STORE_SERVICES = 0x00050000,
			/// <summary>
			/// A valid directory path to an LDAP certificate store. You can use LDAP directory 
			/// paths to search the Active Directory component of Microsoft Windows 2000 or 
			/// the metabase in Microsoft IIS or Microsoft IIS Server
			/// </summary>
			CERT_STORE_PROV_LDAP_STORE = 16,
		}

		/// <summary>
		/// Owned certificate context; non-zero means a certificate is loaded, and it is released
		/// only in OnUnloadCertificate.
		/// </summary>
		private IntPtr				_certHandle = IntPtr.Zero;
		/// <summary>
		/// Store handle kept alongside the certificate; closed by Unload after the certificate is
		/// freed.
		/// </summary>
		private IntPtr				_storeHandle = IntPtr.Zero;

		/// <summary>
		/// Set only by the PFX loader; decides whether deleting the key container adds the machine
		/// key set flag.
		/// </summary>
		private CertificateKeyLocation _keyLocation = CertificateKeyLocation.CRYPT_USER_KEYSET;

		/// <summary>
		/// Child Certificate objects, each holding its own duplicated context; they are unloaded
		/// only while _certHandle is non-zero.
		/// </summary>
		private ArrayList		_issuerCertificates = new System.Collections.ArrayList();

		public bool HasCertificate
		{
			get
			{
				if (_certHandle == IntPtr.Zero)
					return false;
				else
					return true;
			}
		}

		public Certificate[] IssuerCertificates
		{
			get
			{
				// A new array is built on each call, but the Certificate objects in it are the
				// same instances held in the list.
				int len = _issuerCertificates.Count;
				Certificate[] certs = new Certificate[len];

				// who are signed me in the store
				for ( int n = 0; n < len; n++ )
				{
					Certificate cert = _issuerCertificates[n] as Certificate;
					certs[n] = cert;
				}
				return certs;
			}
		}

		public bool HasPrivateKey
		{
			get
			{
				if (_certHandle == IntPtr.Zero)
					return false;

				IntPtr objPtr = IntPtr.Zero;
				UInt32 objSize = 0;

				// A null buffer with size 0 only asks whether the key provider info property
				// exists, so true means the context is linked to a private key.
				return CryptoInterop.CertGetCertificateContextProperty( _certHandle,
					CERT_KEY_PROV_INFO_PROP_ID, 
					objPtr,
					ref objSize );
			}
		}

        /// <summary>
        /// Static twin of HasPrivateKey, used on contexts that are still being enumerated and not
        /// yet owned by an object.
        /// </summary>
        private static bool ContextHasPrivateKey(IntPtr certHandle)
        {
            if (certHandle == IntPtr.Zero)
                return false;

            IntPtr objPtr = IntPtr.Zero;
            UInt32 objSize = 0;

            return CryptoInterop.CertGetCertificateContextProperty(certHandle,
                CERT_KEY_PROV_INFO_PROP_ID,
                objPtr,
                ref objSize);
        }

		private bool _deleteKeyContainer = false;
		/// <summary>
		/// When true at unload time, the key container named in the certificate's key provider info
		/// is deleted; the PFX loader sets it and every unload resets it to false.
		/// </summary>
		public bool DeleteKeyContainer
		{
			get
			{
				return _deleteKeyContainer;
			}
			set
			{
				_deleteKeyContainer = value;
			}
		}

		/// <summary>
		/// Type: CERT_CONTEXT structure format
		///			http://msdn2.microsoft.com/en-us/library/aa377189.aspx
		/// </summary>
		public IntPtr Context
		{
			get
			{
				return _certHandle;
			}
			set
			{
				// The current certificate is unloaded first, then a duplicate of the given context
				// is stored, so the caller keeps and may free its own reference, as FindSubject
				// does right after assigning Handle.
				Unload();
				_certHandle = CryptoInterop.CertDuplicateCertificateContext( value );
			}
		}

        /// <summary>
        /// Adds a byte offset with 32-bit or 64-bit arithmetic depending on pointer size; for
        /// example a pointer of 0x1000 with offset 3 gives 0x1003.
        /// </summary>
        private static IntPtr OffsetPointer(IntPtr pointer, int offset)
        {
            if (Marshal.SizeOf(typeof(IntPtr)) == Marshal.SizeOf(typeof(int)))
            {
                int val = pointer.ToInt32() + offset;
                return new IntPtr(val);
            }
            else
            {
                long val = pointer.ToInt64() + offset;
                return new IntPtr(val);
            }
        }

		public string ThumbPrint
		{
			get
			{
				if (_certHandle == IntPtr.Zero)
					throw new Exception("No certificate load!");

                // The thumbprint is the SHA-1 hash of the encoded certificate bytes written as
                // lowercase hex, so 20 hash bytes give a 40-character string.
                CryptoInterop.CertContext context = (CryptoInterop.CertContext)Marshal.PtrToStructure(_certHandle, typeof(CryptoInterop.CertContext));
                byte[] certEncoded = new byte[(long)context.CertEncodedLength];
                Marshal.Copy(context.CertEncoded, certEncoded, 0, certEncoded.Length);
                System.Security.Cryptography.SHA1CryptoServiceProvider sha1provider = new System.Security.Cryptography.SHA1CryptoServiceProvider();
                byte[] sha1Thumb = sha1provider.ComputeHash(certEncoded);
                StringBuilder sbThumb = new StringBuilder();
                for (int i = 0; i < sha1Thumb.Length; i++)
                {
                    sbThumb.Append(sha1Thumb[i].ToString("x2"));
                }
                return sbThumb.ToString();
			}
		}

		public string SerialNumber
		{
			get
			{
				if (_certHandle == IntPtr.Zero)
					throw new Exception("No certificate load!");

                CryptoInterop.CertContext context = (CryptoInterop.CertContext)Marshal.PtrToStructure(_certHandle, typeof(CryptoInterop.CertContext));
                IntPtr pointer = context.CertInfo;
                CryptoInterop.CertificateInfo info = (CryptoInterop.CertificateInfo)Marshal.PtrToStructure(pointer, typeof(CryptoInterop.CertificateInfo));
                StringBuilder sbSerial = new StringBuilder();
                // CryptoAPI stores the serial little-endian, so bytes are read from the last to
                // the first; stored bytes 01 02 print as "0201".
                for (int i = (int)info.SerialNumber.Length - 1; i >= 0; i--)
                {
                    byte valueByte = Marshal.ReadByte(OffsetPointer(info.SerialNumber.Data, i));
                    sbSerial.Append(valueByte.ToString("x2"));
                }
                return sbSerial.ToString();
            }
		}
	
		public DateTime NotBefore
		{
			get
			{
				if (_certHandle == IntPtr.Zero)
					throw new Exception("No certificate load!");

                CryptoInterop.CertContext context = (CryptoInterop.CertContext)Marshal.PtrToStructure(_certHandle, typeof(CryptoInterop.CertContext));
                IntPtr pointer = context.CertInfo;
                CryptoInterop.CertificateInfo info = (CryptoInterop.CertificateInfo)Marshal.PtrToStructure(pointer, typeof(CryptoInterop.CertificateInfo));
                // The two 32-bit FILETIME halves are joined as high shifted left by 32 plus low,
                // and FromFileTime returns local time.
                long dwLow = info.NotBefore.dwLowDateTime;
                long dwHigh = info.NotBefore.dwHighDateTime;
                dwHigh <<= 32;
                return DateTime.FromFileTime(dwHigh + dwLow);
			}
		}

		public DateTime NotAfter
		{
			get
			{
				if (_certHandle == IntPtr.Zero)
					throw new Exception("No certificate load!");

                CryptoInterop.CertContext context = (CryptoInterop.CertContext)Marshal.PtrToStructure(_certHandle, typeof(CryptoInterop.CertContext));
                IntPtr pointer = context.CertInfo;
                CryptoInterop.CertificateInfo info = (CryptoInterop.CertificateInfo)Marshal.PtrToStructure(pointer, typeof(CryptoInterop.CertificateInfo));
                long dwLow = info.NotAfter.dwLowDateTime;
                long dwHigh = info.NotAfter.dwHighDateTime;
                dwHigh <<= 32;
                return DateTime.FromFileTime(dwHigh + dwLow);
			}
		}

		public string Issuer
		{
			get
			{
				if (_certHandle == IntPtr.Zero)
					throw new Exception("No certificate load!");

                CryptoInterop.CertContext context = (CryptoInterop.CertContext)Marshal.PtrToStructure(_certHandle, typeof(CryptoInterop.CertContext));
                IntPtr pointer = context.CertInfo;
                CryptoInterop.CertificateInfo info = (CryptoInterop.CertificateInfo)Marshal.PtrToStructure(pointer, typeof(CryptoInterop.CertificateInfo));
                IntPtr namePtr = IntPtr.Zero;
                // CertNameToStrW takes a pointer, so the issuer name blob is copied into unmanaged
                // memory; the first call with a null buffer returns the character count including
                // the terminator, the second fills the buffer.
                int nameHGLobalSize = Marshal.SizeOf(typeof(CryptoInterop.NameBlob));
                namePtr = Marshal.AllocHGlobal(nameHGLobalSize);
                Marshal.StructureToPtr(info.Issuer, namePtr, true);
                IntPtr output = IntPtr.Zero;
                UInt32 sizeOut = 0;
                UInt32 sizeOut1 = CryptoInterop.CertNameToStrW(CryptoInterop.X509AsnEncoding, namePtr, 3u, output, sizeOut);
                // Characters are two bytes each, and the final two bytes of the terminator are not
                // copied: "CN=A" reports 5 characters, 10 bytes are allocated and 8 are decoded.
                int sizeW = (int)sizeOut1 * 2;
                output = Marshal.AllocHGlobal(sizeW);
                CryptoInterop.CertNameToStrW(CryptoInterop.X509AsnEncoding, namePtr, 3u, output, sizeOut1);
                byte[] buffer = new byte[sizeW - 2];
                Marshal.Copy(output, buffer, 0, sizeW - 2);
                string sName = Encoding.Unicode.GetString(buffer, 0, buffer.Length);
                Marshal.FreeHGlobal(namePtr);
                Marshal.FreeHGlobal(output);
                return sName;
			}
		}
				
		public string Subject
		{
			get
			{
				if (_certHandle == IntPtr.Zero)
					throw new Exception("No certificate load!");

                CryptoInterop.CertContext context = (CryptoInterop.CertContext)Marshal.PtrToStructure(_certHandle, typeof(CryptoInterop.CertContext));
                IntPtr pointer = context.CertInfo;
                CryptoInterop.CertificateInfo info = (CryptoInterop.CertificateInfo)Marshal.PtrToStructure(pointer, typeof(CryptoInterop.CertificateInfo));
                IntPtr namePtr = IntPtr.Zero;
                int nameHGLobalSize = Marshal.SizeOf(typeof(CryptoInterop.NameBlob));
                namePtr = Marshal.AllocHGlobal(nameHGLobalSize);
                Marshal.StructureToPtr(info.Subject, namePtr, true);
                IntPtr output = IntPtr.Zero;
                UInt32 sizeOut = 0;
                // Same two-call sizing and terminator trimming as Issuer, applied to the subject
                // name blob.
                UInt32 sizeOut1 = CryptoInterop.CertNameToStrW(CryptoInterop.X509AsnEncoding, namePtr, 3u, output, sizeOut);
                int sizeW = (int)sizeOut1 * 2;

                output = Marshal.AllocHGlobal(sizeW);
                CryptoInterop.CertNameToStrW(CryptoInterop.X509AsnEncoding, namePtr, 3u, output, sizeOut1);
                byte[] buffer = new byte[sizeW - 2];
                Marshal.Copy(output, buffer, 0, sizeW - 2);
                string sName = Encoding.Unicode.GetString(buffer, 0, buffer.Length);

                Marshal.FreeHGlobal(namePtr);
                Marshal.FreeHGlobal(output);
                return sName;
			}
		}

		public string PublicKey
		{
			get
			{
                // Unlike the other descriptive properties, this returns an empty string instead of
                // throwing when nothing is loaded.
                if (_certHandle == IntPtr.Zero)
                    return "";

                CryptoInterop.CertContext context = (CryptoInterop.CertContext)Marshal.PtrToStructure(_certHandle, typeof(CryptoInterop.CertContext));
                IntPtr pointer = context.CertInfo;
                CryptoInterop.CertificateInfo info = (CryptoInterop.CertificateInfo)Marshal.PtrToStructure(pointer, typeof(CryptoInterop.CertificateInfo));
                IntPtr keyPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(CryptoInterop.PublicKeyInfo)));
                Marshal.StructureToPtr(info.PublicKeyInfo, keyPtr, false);
                IntPtr structType = new IntPtr(8);
                uint encodeType = CryptoInterop.X509AsnEncoding | CryptoInterop.Pkcs7AsnEncoding;
                IntPtr sizeOut=IntPtr.Zero;
                UInt32 sizeOut1 = 0;
				Int32 iErr = 0;
                // First encode call passes a null output buffer only to learn the required byte
                // count in sizeOut1.
                bool bRet = CryptoInterop.CryptEncodeObject( encodeType,
                    structType,
                    keyPtr,
                    sizeOut,
                    ref sizeOut1);
				if (!bRet)
				{
					// The error code is read before freeing memory so the reported code is the one
					// from the encode call.
					iErr = CryptoInterop.GetLastError();
					Marshal.FreeHGlobal(keyPtr);
					keyPtr = IntPtr.Zero;
					throw new System.ComponentModel.Win32Exception(iErr);
				}
                // One spare byte is allocated; the second call rewrites sizeOut1 with the bytes
                // actually written, and only that many are copied and Base64-encoded.
                IntPtr output = Marshal.AllocHGlobal((int)sizeOut1 + 1);
                bRet = CryptoInterop.CryptEncodeObject( encodeType,
                    structType,
                    keyPtr,
                    output,
                    ref sizeOut1);
				iErr = CryptoInterop.GetLastError();
				Marshal.FreeHGlobal(keyPtr);
				keyPtr = IntPtr.Zero;
				if (!bRet)
				{
					Marshal.FreeHGlobal(output);
					output = IntPtr.Zero;
					throw new System.ComponentModel.Win32Exception(iErr);
				}
                byte[] buffer = new byte[sizeOut1];
                Marshal.Copy(output, buffer, 0, (int)sizeOut1);
                Marshal.FreeHGlobal(output);
                output = IntPtr.Zero;
                return Convert.ToBase64String(buffer, 0, (int)sizeOut1);
            }
		}

		/// <summary>
		/// Alias of Context, so assigning it duplicates the given context as well.
		/// </summary>
		public IntPtr Handle
		{
			get
			{
				return this.Context;
			}
			set
			{
				this.Context = value;
			}
		}

		/// <summary>
		/// Raw setter with no duplication; FindCertificates and FindSubject assign duplicated store
		/// handles so each object closes its own reference.
		/// </summary>
		public IntPtr Store
		{
			get
			{
				return _storeHandle;
			}
			set
			{
				_storeHandle = value;
			}
		}

        /// <summary>
        /// A finalizer.  This calls Unload(), so all native objects will be
        /// released.
        /// </summary>
        ~Certificate()
        {
            // Releases native handles if the object is collected without Unload being called.
            Unload();
        }
        #endregion

        #region methods

        public Certificate()
		{
		}
		
		/// <summary>
		/// Imports a PFX file into a temporary store, takes a certificate with a private key as the
		/// main certificate and keeps every other certificate as an issuer.
		/// </summary>
		public void Load(string pfxFile, string password, CertificateKeyLocation keyLocation)
		{
			Unload();

            FileStream fs = File.OpenRead(pfxFile);
            BinaryReader br = new BinaryReader(fs);
            Byte[] certdata = br.ReadBytes((int)fs.Length);
            br.Close();
            fs.Close();

			CryptoInterop.PfxBlob pfxBlob;
			pfxBlob = new CryptoInterop.PfxBlob();
			pfxBlob.Length = (uint)certdata.Length;
			pfxBlob.Data = Marshal.AllocHGlobal( certdata.Length );

			Marshal.Copy( certdata, 0, pfxBlob.Data, (int)pfxBlob.Length );

			_keyLocation = keyLocation;
			uint dwFlags = (uint)keyLocation;
            IntPtr pass = Marshal.StringToBSTR(password);

			// The password is passed as a BSTR and the key location value becomes the import
			// flags.
			_storeHandle = CryptoInterop.PFXImportCertStore(ref pfxBlob, pass, dwFlags);

			// Last error is captured before the BSTR and blob are freed, which could otherwise
			// change it.
			Int32 iErr = CryptoInterop.GetLastError();
            Marshal.FreeBSTR(pass);
			Marshal.FreeHGlobal( pfxBlob.Data );

			if (_storeHandle == IntPtr.Zero)
				throw new System.ComponentModel.Win32Exception(iErr);
          
            IntPtr pPreviousCertContext = IntPtr.Zero;
            // Passing the previous context back lets CertFindCertificateInStore release it, so
            // both branches keep their own duplicate (the issuer branch through the Handle
            // setter).
            while ((pPreviousCertContext =
            	CryptoInterop.CertFindCertificateInStore(
            		_storeHandle, 
            		CryptoInterop.X509AsnEncoding | CryptoInterop.Pkcs7AsnEncoding,
            		0, 
            		CERT_FIND_ANY,
            		IntPtr.Zero,
            		pPreviousCertContext)) != IntPtr.Zero)
            {
                if (ContextHasPrivateKey(pPreviousCertContext))
                {
                    _certHandle = CryptoInterop.CertDuplicateCertificateContext(pPreviousCertContext);
                }
                else
                {
                    Certificate c = new Certificate();
                    c.Handle = pPreviousCertContext;
                    _issuerCertificates.Add(c);
                }
            }

			// A PFX with no certificate linked to a private key is rejected after releasing the
			// store and collected issuers.
			if (_certHandle == IntPtr.Zero)
			{
				iErr = CryptoInterop.GetLastError();
				Unload();
				throw new System.ComponentModel.Win32Exception(iErr);
			}

            // Just remove signed certificate key container if it is load from a file.
            _deleteKeyContainer = true;
		}

		/// <summary>
		/// Builds a context directly from encoded certificate bytes with no store; the bytes are
		/// copied into unmanaged memory for the call and freed right after.
		/// </summary>
		public void Load(byte[] encodedCertificate)
		{
			Unload();

			CryptoInterop.PfxBlob keyBlob;
			keyBlob = new CryptoInterop.PfxBlob();
			keyBlob.Data = Marshal.AllocHGlobal(encodedCertificate.Length);
			Marshal.Copy(encodedCertificate, 0, keyBlob.Data, encodedCertificate.Length);
			keyBlob.Length = (uint)encodedCertificate.Length;

			_certHandle = CryptoInterop.CertCreateCertificateContext(CryptoInterop.X509AsnEncoding | CryptoInterop.Pkcs7AsnEncoding,
				keyBlob.Data, keyBlob.Length );
			Int32 iErr = CryptoInterop.GetLastError();
			Marshal.FreeHGlobal(keyBlob.Data);
			if (_certHandle == IntPtr.Zero)
				throw new System.ComponentModel.Win32Exception(iErr);
		}

		/// <summary>
		/// Opens a certificate file read-only, duplicates every certificate in it and keeps as the
		/// main one a certificate that is not the issuer of another in the same file.
		/// </summary>
		public void LoadEncryptCertAuto(string certFile)
		{
			Unload();

            uint dwFlags = CERT_STORE_READONLY_FLAG;
			IntPtr certFilePtr = Marshal.StringToBSTR(certFile);
            IntPtr providerType = new IntPtr(8);
			_storeHandle = CryptoInterop.CertOpenStore(providerType, 0, IntPtr.Zero, dwFlags, certFilePtr);

			Int32 iErr = CryptoInterop.GetLastError();
            Marshal.FreeBSTR(certFilePtr);
			if (_storeHandle == IntPtr.Zero)
				throw new System.ComponentModel.Win32Exception(iErr);

			IntPtr pCertContext = IntPtr.Zero;
			IntPtr pPrevCertContext = IntPtr.Zero;
			ArrayList certs = new System.Collections.ArrayList();
			while (true)
			{
			  	pCertContext = CryptoInterop.CertFindCertificateInStore(
						_storeHandle, 
						CryptoInterop.X509AsnEncoding | CryptoInterop.Pkcs7AsnEncoding,
						0, 
						CERT_FIND_ANY,
						IntPtr.Zero,
						pPrevCertContext	);

				if (pCertContext == IntPtr.Zero)
					break;

				// The found context is handed back on the next search, which releases it, so the
				// list holds independent duplicates.
				pPrevCertContext = pCertContext;
				certs.Add(CryptoInterop.CertDuplicateCertificateContext(pCertContext));
				pCertContext = IntPtr.Zero;
			}

			
			// can not find certificate
			if (certs.Count == 0)
			{
				Unload();
				throw new System.ComponentModel.Win32Exception((int)CRYPT_E_NOT_FOUND);
			}

			// only 1 certificate, don't verify it
			if (certs.Count == 1)
			{
				// A lone certificate is taken as-is with no issuer check.
				_certHandle = (IntPtr)certs[0];
				return;
			}

			// we have to find mailbox certificate
			int n = certs.Count;
			ArrayList issuerCerts = new System.Collections.ArrayList();
			
			for (int i = 0; i < n; i++)
			{
				IntPtr pMe = (IntPtr)certs[i];
			
				UInt32 flag = 0;
				IntPtr pPrevMe = IntPtr.Zero;
				// Looks up each certificate's issuer inside the same file; flag 0 asks for no
				// verification checks, and a certificate with no issuer there adds nothing.
				pPrevMe = CryptoInterop.CertGetIssuerCertificateFromStore(
                            _storeHandle,
                            pMe,
                            IntPtr.Zero,
                            ref flag );
				if ( pPrevMe != IntPtr.Zero )
				{	
					// collect all signed me certificates
					issuerCerts.Add( pPrevMe );
                }
			}

			// find mailbox certificate in remain of certs, 
			//   we dispach issuers from certs
			for (int j = n-1; j >= 0; j--)
			{
				IntPtr pMe = (IntPtr)certs[j];

				bool bMe = false;
				for (int k = 0; k < issuerCerts.Count; k++)
				{
					IntPtr pIssuer = (IntPtr)issuerCerts[k];

					if (pIssuer == pMe)
					{
						bMe = true;
						break;
					}

					// Beyond pointer identity, CertCompareCertificate treats two contexts as the
					// same certificate when issuer and serial number match.
					if (CryptoInterop.CertCompareCertificate(CryptoInterop.X509AsnEncoding | CryptoInterop.Pkcs7AsnEncoding,
						pMe, pIssuer))
					{
						bMe = true;
						break;
					}
				}

				// it is neither other certificate's issuer nor same another certificate
				if (!bMe)
				{
					_certHandle = pMe;

					// Removed from the list so the cleanup loops below do not free the chosen
					// context.
					certs.RemoveAt(j);
					break;
				}
			}

			// find first certificate
			if (_certHandle == IntPtr.Zero)
			{
				// Fallback when every certificate matched an issuer: the first one in the file is
				// used.
				_certHandle = (IntPtr)certs[0];
				certs.RemoveAt(0);
			}

			// remove some issuer certificate who is issuer for other publisher certificate
			for (int x = 0; x < certs.Count; x++)
			{
				// Remaining duplicates are freed, and an issuer entry with the same pointer is
				// dropped from issuerCerts before the final loop frees what is left there.
				IntPtr pMe = (IntPtr)certs[x];
				
				CryptoInterop.CertFreeCertificateContext(pMe);
				for (int y = 0; y < issuerCerts.Count; y++)
				{
					IntPtr pIssuer = (IntPtr)issuerCerts[y];
					if (pIssuer == pMe)
					{
						issuerCerts.RemoveAt(y);
						break;
					}
				}
			}

			for (int d = 0; d < issuerCerts.Count; d++)
			{
				IntPtr pMe = (IntPtr)issuerCerts[d];
				CryptoInterop.CertFreeCertificateContext(pMe);
			}

			issuerCerts.Clear();
			certs.Clear();
		}

		/// <summary>
		/// Opens a certificate file read-only and takes the first certificate whose subject matches
		/// findKey; no issuers are collected.
		/// </summary>
		public void LoadbySubject(string certFile, string findKey)
		{
			Unload();

            uint dwFlags = CERT_STORE_READONLY_FLAG;
			IntPtr certFilePtr = Marshal.StringToBSTR(certFile);
            IntPtr providerType = new IntPtr(8);
			_storeHandle = CryptoInterop.CertOpenStore(providerType, 0, IntPtr.Zero, dwFlags, certFilePtr);

			Int32 iErr = CryptoInterop.GetLastError();
            Marshal.FreeBSTR(certFilePtr);
			if (_storeHandle == IntPtr.Zero)
				throw new System.ComponentModel.Win32Exception(iErr);

			// serach by subject
			IntPtr subjectPtr = Marshal.StringToBSTR(findKey);
		  	_certHandle = CryptoInterop.CertFindCertificateInStore(
													_storeHandle, 
													CryptoInterop.X509AsnEncoding | CryptoInterop.Pkcs7AsnEncoding,
													0, 
													CERT_FIND_SUBJECT_STR,
													subjectPtr,
													IntPtr.Zero);
			iErr = CryptoInterop.GetLastError();
            Marshal.FreeBSTR(subjectPtr);
			if (_certHandle == IntPtr.Zero)
			{
				Unload();
				throw new System.ComponentModel.Win32Exception(iErr);
			}
		}

		/// <summary>
		/// Opens a certificate file read-only and takes the first certificate found in it.
		/// </summary>
		public void Load(string certFile)
		{
			Unload();

			uint dwFlags = CERT_STORE_READONLY_FLAG;
			IntPtr certFilePtr = Marshal.StringToBSTR(certFile);
			IntPtr providerType = new IntPtr(8);
			_storeHandle = CryptoInterop.CertOpenStore(providerType, 
				0, 
                IntPtr.Zero, 
				dwFlags, certFilePtr );

			Int32 iErr = CryptoInterop.GetLastError();
            Marshal.FreeBSTR(certFilePtr);
			if (_storeHandle == IntPtr.Zero)
				throw new System.ComponentModel.Win32Exception(iErr);

		  	_certHandle = CryptoInterop.CertFindCertificateInStore(
													_storeHandle, 
													CryptoInterop.X509AsnEncoding | CryptoInterop.Pkcs7AsnEncoding,
													0, 
													CERT_FIND_ANY,
													IntPtr.Zero,
													IntPtr.Zero);
			if (_certHandle == IntPtr.Zero)
			{
				iErr = CryptoInterop.GetLastError();
				Unload();
				throw new System.ComponentModel.Win32Exception(iErr);
			}
		}

		/// <summary>
		/// Searches a system store, or an LDAP store, for every certificate whose subject matches
		/// findKey, attaches each one's issuer chain and returns them newest NotBefore first;
		/// throws when none match.
		/// </summary>
		public static Certificate[] FindCertificates(string findKey, CertificateStoreLocation storeLocation, string storeName)
		{
			uint dwFlags = (uint)storeLocation;

			if (CertificateStoreLocation.CERT_STORE_PROV_LDAP_STORE == storeLocation)
			{
				dwFlags = (uint)CERT_STORE_OPEN_EXISTING_FLAG;
			}
			else
			{
                dwFlags |= (uint)CERT_STORE_OPEN_EXISTING_FLAG;
			}

			IntPtr store = Marshal.StringToBSTR(storeName);
			// The provider type is switched to CERT_STORE_PROV_LDAP only for the LDAP member;
			// every other location keeps this value.
			IntPtr providerType = new IntPtr(10);

			if (storeLocation == CertificateStoreLocation.CERT_STORE_PROV_LDAP_STORE)
			{
				providerType = new IntPtr(CERT_STORE_PROV_LDAP);
			}

			IntPtr hStore;
			hStore = CryptoInterop.CertOpenStore(	providerType, 
													0, IntPtr.Zero,
													dwFlags, store);
            Int32 iErr = CryptoInterop.GetLastError();
            // When the first open fails with error code 5, the open is retried once with the
            // read-only flag added.
            if (hStore == IntPtr.Zero && iErr == 5)
            {
                dwFlags |= CERT_STORE_READONLY_FLAG;
                hStore = CryptoInterop.CertOpenStore(providerType,
                                                        0, IntPtr.Zero,
                                                        dwFlags, store);
            }

            iErr = CryptoInterop.GetLastError();
			Marshal.FreeBSTR(store);

			if (hStore == IntPtr.Zero)
				throw new System.ComponentModel.Win32Exception(iErr);

			System.Collections.ArrayList certs = new System.Collections.ArrayList();
			IntPtr subjectPtr = Marshal.StringToBSTR(findKey);
		  	IntPtr pCertContext = IntPtr.Zero;
			IntPtr pPrevCertContext = IntPtr.Zero;

			// Each match is copied into a new Certificate through the Handle setter and given its
			// own duplicated store reference; the found context is then passed back so the search
			// releases it.
			while((pCertContext	= CryptoInterop.CertFindCertificateInStore(
													hStore, 
													CryptoInterop.X509AsnEncoding | CryptoInterop.Pkcs7AsnEncoding,
													0, 
													CERT_FIND_SUBJECT_STR,
													subjectPtr,
													pPrevCertContext)) != IntPtr.Zero)
			{
				Certificate c = new Certificate();
				c.Handle = pCertContext;
				c.Store = CryptoInterop.CertDuplicateStore(hStore);

				certs.Add(c);
				pPrevCertContext = pCertContext;
			}

			iErr = CryptoInterop.GetLastError();
			Marshal.FreeBSTR(subjectPtr);

			// With no match the store is closed and the last error from the search is thrown.
			if (certs.Count == 0)
			{
				if (hStore != IntPtr.Zero)
				{
					CryptoInterop.CertCloseStore(hStore, 0);
					hStore = IntPtr.Zero;
				}

				throw new System.ComponentModel.Win32Exception(iErr);
			}

			// find issuers
			int count = certs.Count;
			for ( int n = 0; n < count; n++ )
			{
				IntPtr pPrev = IntPtr.Zero;
				uint dwFlag = 0;
				Certificate cert = certs[n] as Certificate;
				IntPtr pCurrent = cert.Handle;
				// Walks up the chain: pCurrent moves to each found issuer and pPrev is reset, so
				// every step asks for the first issuer of the new current certificate; the loop
				// stops when none is returned.
				while((pPrev = CryptoInterop.CertGetIssuerCertificateFromStore(
                            hStore,
                            pCurrent,
                            pPrev,
                            ref dwFlag )) != IntPtr.Zero )
				{
					// The flags argument is in/out and receives verification results, so it is
					// cleared before the next lookup.
					dwFlag = 0;
					Certificate issuerCert = new Certificate();
					issuerCert.Handle = pPrev;
					issuerCert.Store = CryptoInterop.CertDuplicateStore(hStore);
					pCurrent = issuerCert.Handle;
					cert._issuerCertificates.Add(issuerCert);
					// The issuer object already holds a duplicate, so the context returned by the
					// lookup is freed at once.
					CryptoInterop.CertFreeCertificateContext(pPrev);
					pPrev = IntPtr.Zero;
		
				}
			}

			// Closes only this method's reference; every returned Certificate holds its own
			// duplicated store handle.
			if (hStore != IntPtr.Zero)
			{
				CryptoInterop.CertCloseStore(hStore, 0);
				hStore = IntPtr.Zero;
			}

			count = certs.Count;
			Certificate[] certificates = new Certificate[count];

			int ix;
			for (ix = 0; ix<certs.Count; ix++)
			{
				certificates[ix] = certs[ix] as Certificate;
			}
			certs.Clear();

			// descendant sort by NotBefore Time
			bool swap = true;
			// Bubble sort that swaps neighbours whose earlier item is older and stops after a pass
			// without swaps; NotBefore values 1, 3, 2 become 3, 1, 2 then 3, 2, 1, and the next
			// pass ends the loop.
			while(swap)
			{
				swap = false;
				for (int x= 0; x < certificates.Length-1; x++)
				{
					Certificate a = certificates[x];
					Certificate b = certificates[x+1];
					if (a.NotBefore < b.NotBefore)
					{
						certificates[x] = b;
						certificates[x+1] = a;
						swap = true;
					}
				}
			}

			return certificates;
		}

		/// <summary>
		/// Instance form of the store search: keeps the store in _storeHandle, takes the first
		/// subject match, and collects its issuer chain only when that certificate has a private
		/// key.
		/// </summary>
		public void FindSubject(string findKey, CertificateStoreLocation storeLocation, string storeName)
		{
			Unload();

			uint dwFlags = (uint)storeLocation;

			if (CertificateStoreLocation.CERT_STORE_PROV_LDAP_STORE == storeLocation)
			{
				dwFlags = (uint)CERT_STORE_OPEN_EXISTING_FLAG;
			}
			else
			{
                dwFlags |= (uint)CERT_STORE_OPEN_EXISTING_FLAG;
			}

			IntPtr store = Marshal.StringToBSTR(storeName);
			IntPtr providerType = new IntPtr(10);

			if (storeLocation == CertificateStoreLocation.CERT_STORE_PROV_LDAP_STORE)
			{
				providerType = new IntPtr(CERT_STORE_PROV_LDAP);
			}

			_storeHandle = CryptoInterop.CertOpenStore(		providerType, 
													0, IntPtr.Zero,
													dwFlags, store);
            Int32 iErr = CryptoInterop.GetLastError();
            if (_storeHandle == IntPtr.Zero && iErr == 5)
            {
                dwFlags |= CERT_STORE_READONLY_FLAG;
                _storeHandle = CryptoInterop.CertOpenStore(providerType,
                                                        0, IntPtr.Zero,
                                                        dwFlags, store);
            }

            iErr = CryptoInterop.GetLastError();
			Marshal.FreeBSTR(store);

			if (_storeHandle == IntPtr.Zero)
				throw new System.ComponentModel.Win32Exception(iErr);

			// serach by subject
			IntPtr subjectPtr = Marshal.StringToBSTR(findKey);
		  	_certHandle = CryptoInterop.CertFindCertificateInStore(
													_storeHandle, 
													CryptoInterop.X509AsnEncoding | CryptoInterop.Pkcs7AsnEncoding,
													0, 
													CERT_FIND_SUBJECT_STR,
													subjectPtr,
													IntPtr.Zero);
			iErr = CryptoInterop.GetLastError();
			Marshal.FreeBSTR(subjectPtr);
			if (_certHandle == IntPtr.Zero)
			{
				Unload();
				throw new System.ComponentModel.Win32Exception(iErr);
			}

            if (!ContextHasPrivateKey(_certHandle))
                return;
				
			// find issuers
			IntPtr pCert = IntPtr.Zero;
			UInt32 cnt = 0;
			IntPtr pMe = _certHandle;

			// Same chain walk as FindCertificates, with pMe advancing to each found issuer and
			// each issuer stored as a child holding its own duplicates.
			while((pCert = CryptoInterop.CertGetIssuerCertificateFromStore(
                _storeHandle,
                pMe,
                pCert,
                ref cnt )) != IntPtr.Zero)
			{
				cnt = 0;
				Certificate cert = new Certificate();
				cert.Handle = pCert;
				cert.Store = CryptoInterop.CertDuplicateStore(_storeHandle);
				pMe = cert.Handle;
              
				_issuerCertificates.Add(cert);
				CryptoInterop.CertFreeCertificateContext(pCert);
				pCert = IntPtr.Zero;
			}

			iErr = CryptoInterop.GetLastError();
		}

		#endregion

		/// <summary>
		/// Public alias of Unload.
		/// </summary>
		public void Clear()
		{
			Unload();
		}

		/// <summary>
		/// Order matters: issuers are unloaded, then the key container may be deleted while the
		/// context still exists to read its key provider info, and only then is the context freed.
		/// </summary>
		private void OnUnloadCertificate()
		{
			if (_certHandle != IntPtr.Zero)
			{	// clear issuer certificates
				int len = _issuerCertificates.Count;
				for ( int n = 0; n < len; n++ )
				{
					Certificate cert = _issuerCertificates[n] as Certificate;
					cert.Unload();
				}
				_issuerCertificates.Clear();
				
				if (_deleteKeyContainer)
				{
					IntPtr objPtr = IntPtr.Zero;
					UInt32 objSize = 0;
					// The first call only fetches the property size; if the certificate has no key
					// provider info nothing is deleted.
					if (CryptoInterop.CertGetCertificateContextProperty(_certHandle, 
						 CERT_KEY_PROV_INFO_PROP_ID, 
						 objPtr, 
						 ref objSize ))
					{
						objPtr = Marshal.AllocHGlobal((int)objSize+1);
						if (CryptoInterop.CertGetCertificateContextProperty(_certHandle, 
							CERT_KEY_PROV_INFO_PROP_ID, 
							objPtr, 
							ref objSize))
						{
							CryptoInterop.KeyProvInfo keyProvInfo = (CryptoInterop.KeyProvInfo)Marshal.PtrToStructure( objPtr, typeof(CryptoInterop.KeyProvInfo));
							// The machine key set flag is added only when the certificate was
							// imported into the machine key set, so deletion targets the same key
							// set.
							UInt32 deleteKeyFlags = _keyLocation == CertificateKeyLocation.CRYPT_MACHINE_KEYSET ? CRYPT_DELETEKEYSET | (uint)CertificateKeyLocation.CRYPT_MACHINE_KEYSET : CRYPT_DELETEKEYSET;
							IntPtr provHandle = IntPtr.Zero;
							// With CRYPT_DELETEKEYSET this call removes the named key container
							// rather than opening it; the result is not checked.
							CryptoInterop.CryptAcquireContextW( ref provHandle,
								keyProvInfo.ContainerName,
								keyProvInfo.ProviderName,
								keyProvInfo.ProviderType,
								deleteKeyFlags);
						}
						Marshal.FreeHGlobal(objPtr);
					}
				}

				// Reset so a later load into this object does not delete a key unless it sets the
				// flag again.
				_deleteKeyContainer = false;
				CryptoInterop.CertFreeCertificateContext(_certHandle);
				_certHandle = IntPtr.Zero;
			}
		}

		private void OnUnloadStore()
		{
			// Closes with flags 0 and clears the handle so a repeated Unload skips it.
			CryptoInterop.CertCloseStore(_storeHandle, 0);
			_storeHandle = IntPtr.Zero;
		}

		/// <summary>
		/// Unload certificate and release related resource
		/// </summary>
		public void Unload()
		{
			// The certificate is released before its store so issuer and key cleanup still have a
			// live context to work on.
			if (_certHandle != IntPtr.Zero)
				OnUnloadCertificate();
			
			if (_storeHandle != IntPtr.Zero)
				OnUnloadStore();
		}
	}
}
