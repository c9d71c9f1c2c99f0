/*
 * Declares Win32 CryptoAPI structures and crypt32/advapi32 imports, and builds three operations on
 * them: a PKCS#7 signed message, an encrypted message for a set of recipient certificates, and a
 * hash of one or two byte arrays. The two message builders share one pattern. They copy managed
 * bytes into unmanaged memory and call the native API once with a null output pointer to learn the
 * size. They then allocate that many bytes, call again, and copy the result into a managed array.
 * Native failures become Win32Exception, using the code read through GetLastError before any
 * cleanup call can change it. ComputeMd5Hash tries the managed MD5 class first and falls back to
 * ComputeCapiHash if anything throws.
 */
using System;
using System.Security.Cryptography;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace EASendMail
{
    /// <summary>
    /// Only static members are used here. Each struct below is passed to native code by the
    /// marshaller in declaration order, so reordering, adding or removing a field changes the
    /// native layout and breaks the calls that use it.
    /// </summary>
    internal sealed class CryptoInterop
    {
        /// <summary>
        /// Numeric CryptoAPI values. The two encoding constants are OR-ed together (0x00010001)
        /// wherever a message is signed or encrypted, so both PKCS#7 and X.509 decoding are
        /// requested.
        /// </summary>
        public static readonly uint KeySpecExchange = 1;
        public static readonly uint KeySpecSignature = 2;
        public static readonly uint CRYPT_MACHINE_KEYSET = 0x00000020;
        public static readonly uint CRYPT_USER_KEYSET = 0x00001000;
        public static readonly uint HashParamAlgorithmId = 1;
        public static readonly uint HashParamHashValue = 2;
        public static readonly uint X509AsnEncoding = 0x00000001;
        public static readonly uint Pkcs7AsnEncoding = 0x00010000;
        /// <summary>
        /// The well-known MD5 object identifier, passed as the hash algorithm OID when MD5 is
        /// requested.
        /// </summary>
        public static string Md5Oid = "1.2.840.113549.2.5";

        // Binary large object.
        public struct NameBlob
        {
            public Int32 Length;
            public IntPtr Data;
        };

        /// <summary>
        /// Algorithm identifier followed by the key bits, the layout of a certificate's public key
        /// info.
        /// </summary>
        public struct PublicKeyInfo
        {
            public AlgorithmIdentifier Algorithm;
            public BitBlob PublicKey;
        };

        // Time structure
        public struct FileTime
        {
            public UInt32 dwLowDateTime;
            public UInt32 dwHighDateTime;
        };

        /// <summary>
        /// ObjectId is a string field, so the marshaller passes it to native code as a pointer to a
        /// dotted OID string; Parameters stays empty in every use here.
        /// </summary>
        public struct AlgorithmIdentifier
        {
            public String ObjectId;
            public NameBlob Parameters;
        };

        /// <summary>
        /// Only the context pointer is passed around here; this struct gives the field layout of
        /// the native certificate context it points to.
        /// </summary>
        public struct CertContext
        {
            public uint CertEncodingType;
            public IntPtr CertEncoded;
            public uint CertEncodedLength;
            public IntPtr CertInfo;
            public IntPtr CertStore;
        }

        /// <summary>
        /// StructSize must hold Marshal.SizeOf of this whole struct, including the trailing
        /// hash-encryption fields. CreateSignature fills every field it uses and leaves the last
        /// two at their zero defaults.
        /// </summary>
        public struct SignMessageParams
        {
            public uint StructSize;
            public uint EncodingType;
            public IntPtr SigningCertContext;
            public AlgorithmIdentifier HashAlgorithm;
            public IntPtr HashAuxInfo;
            public uint CertificateCount;
            public IntPtr Certificates;
            public uint CrlCount;
            public IntPtr Crls;
            public uint AuthAttributeCount;
            public IntPtr AuthAttributes;
            public uint UnauthAttributeCount;
            public IntPtr UnauthAttributes;
            public uint Flags;
            public uint InnerContentType;
            public AlgorithmIdentifier HashEncryptionAlgorithm;
            public IntPtr HashEncryptionAuxInfo;
        }

        /// <summary>
        /// Byte count and pointer for PKCS#12 data given to PFXImportCertStore.
        /// </summary>
        public struct PfxBlob
        {
            public uint Length;
            public IntPtr Data;
        }

        // The structure contains information required to encrypt a message.
        public struct EncryptMessageParams
        {
            public uint StructSize;
            public uint EncodingType;
            public IntPtr CryptProvider;
            public AlgorithmIdentifier ContentEncryptionAlgorithm;
            public IntPtr EncryptionAuxInfo;
            public uint Flags;
            public uint InnerContentType;
        }

        /// <summary>
        /// Certificate body layout: issuer, validity, subject and public key are each blobs or
        /// nested structs, and Extensions points to ExtensionCount entries.
        /// </summary>
        public struct CertificateInfo
        {
            public UInt32 Version;
            public NameBlob SerialNumber;
            public AlgorithmIdentifier SignatureAlgorithm;
            public NameBlob Issuer;
            public FileTime NotBefore;
            public FileTime NotAfter;
            public NameBlob Subject;
            public PublicKeyInfo PublicKeyInfo;
            public BitBlob IssuerUniqueId;
            public BitBlob SubjectUniqueId;
            public UInt32 ExtensionCount;
            public IntPtr Extensions;
        };

        /// <summary>
        /// ObjectId is a raw pointer to an ANSI OID string, not a managed string. CreateSignature
        /// points it at the same unmanaged string used for encoding, so that memory must outlive
        /// the signing call.
        /// </summary>
        public struct CryptAttribute
        {
            public IntPtr ObjectId;
            public uint ValueCount;
            public IntPtr Values;
        }

        /// <summary>
        /// Bit string: DataLength bytes at Data, with UnusedBits in the last byte not part of the
        /// value.
        /// </summary>
        public struct BitBlob
        {
            public Int32 DataLength;
            public IntPtr Data;
            public UInt32 UnusedBits;
        };

        /// <summary>
        /// Container and provider names are unmanaged string pointers; KeySpec holds one of the
        /// KeySpec values above.
        /// </summary>
        public struct KeyProvInfo
        {
            public IntPtr ContainerName;
            public IntPtr ProviderName;
            public uint ProviderType;
            public uint Flags;
            public uint ProvParamCount;
            public IntPtr ProvParams;
            public uint KeySpec;
        }

        /// <summary>
        /// Each import sets SetLastError so that GetLastError below can read the native error code
        /// after a failed call.
        /// </summary>
        [DllImport("crypt32.dll",SetLastError = true)]
        public static extern IntPtr PFXImportCertStore(ref PfxBlob pPFX, IntPtr password, uint dwFlags);
        [DllImport("crypt32.dll",SetLastError = true)]
        public static extern bool CertCloseStore(IntPtr hCertStore, uint dwFlags);
        [DllImport("crypt32.dll",SetLastError = true)]
        public static extern IntPtr CertCreateCertificateContext(uint dwCertEncodingType, IntPtr pbCertEncoded, uint cbCertEncoded);
        [DllImport("crypt32.dll",SetLastError = true)]
        public static extern IntPtr CertFindCertificateInStore(IntPtr hCertStore, uint dwCertEncodingType, uint dwFindFlags,
        uint dwFindType, IntPtr pvFindPara, IntPtr pPrevCertContext);
        /// <summary>
        /// Finds certificate chains in a store; pPrevChainContext continues an enumeration from an
        /// earlier result.
        /// </summary>
        [DllImport("crypt32.dll",SetLastError = true)]
        public static extern IntPtr CertFindChainInStore(
            IntPtr hCertStore,
            uint dwCertEncodingType,
            uint dwFindFlags,
            uint dwFindType,	
            IntPtr pvFindPara,
            IntPtr pPrevChainContext);
        [DllImport("crypt32.dll",SetLastError = true)]
        public static extern bool CertCompareCertificate(uint dwEncodingType, IntPtr pCert1Info, IntPtr pCert2Info);
        [DllImport("crypt32.dll",SetLastError = true)]
        public static extern bool CertFreeCertificateContext(IntPtr hCertStore);
        [DllImport("crypt32.dll",SetLastError = true)]
        public static extern IntPtr CertDuplicateCertificateContext(IntPtr hCertContext);
        [DllImport("crypt32.dll",SetLastError = true)]
        public static extern IntPtr CertDuplicateStore(IntPtr hCertStore);
        [DllImport("crypt32.dll",SetLastError = true)]
        public static extern IntPtr CertOpenStore(IntPtr lpszStoreProvider, uint dwEncodingType, IntPtr hCryptProv,
        uint dwFlags, IntPtr pvPara);
        [DllImport("crypt32.dll",SetLastError = true)]
        public static extern bool CertGetCertificateContextProperty(
            IntPtr pCertContext,
            uint dwPropId,
            IntPtr pvData,
            ref uint pcbData);
        /// <summary>
        /// The store name is passed as a raw pointer, so the caller supplies an unmanaged UTF-16
        /// string.
        /// </summary>
        [DllImport("crypt32.dll",SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern IntPtr CertOpenSystemStoreW(
            IntPtr hProv,
            IntPtr lpszStoreName);

        [DllImport("crypt32.dll",SetLastError = true, CharSet=CharSet.Auto)]
        public static extern IntPtr CertGetIssuerCertificateFromStore(
            IntPtr hCertStore,
            IntPtr pSubjectContext,
            IntPtr pPrevIssuerContext,
            ref uint pdwFlags);

        /// <summary>
        /// SizeParamIndex = 2 tells the marshaller that cToBeSigned gives the length of both
        /// arrays. Passing IntPtr.Zero for pbSignedBlob makes the call report the required size in
        /// pcbSignedBlob.
        /// </summary>
        [DllImport("crypt32.dll",SetLastError = true)]
        public static extern bool CryptSignMessage(
            ref SignMessageParams pSignPara,
            bool fDetachedSignature,
            uint cToBeSigned,
            [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.SysInt, SizeParamIndex = 2)]
            IntPtr[] rgpbToBeSigned,
            [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.U4, SizeParamIndex = 2)]
            uint[] rgcbToBeSigned,
            IntPtr pbSignedBlob,
            ref uint pcbSignedBlob);

        /// <summary>
        /// SizeParamIndex = 1 ties the recipient array length to cRecipientCert. As with signing, a
        /// null output pointer asks only for the size.
        /// </summary>
        [DllImport("crypt32.dll",SetLastError = true)]
        public static extern bool CryptEncryptMessage(
            ref EncryptMessageParams pEncryptPara,
            uint cRecipientCert,
            [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.SysInt, SizeParamIndex = 1)]
            IntPtr[] rgpRecipientCert,
            IntPtr pbToBeEncrypted,
            uint cbToBeEncrypted,
            IntPtr pbEncryptedBlob,
            ref uint pcbEncryptedBlob);

        [DllImport("crypt32.dll",SetLastError = true)]
        public static extern bool CryptAcquireCertificatePrivateKey(
            IntPtr pCert,
            uint dwFlags,
            IntPtr pvParameters,
            ref IntPtr phCryptProv,
            ref uint pdwKeySpec,
            IntPtr pfCallerFreeProv);

        [DllImport("crypt32.dll",SetLastError = true)]
        public static extern bool CryptEncodeObject(
            uint dwCertEncodingType,
            IntPtr lpszStructType,
            IntPtr pvStructInfo,
            IntPtr pbEncoded,
            ref uint pcbEncoded);

        [DllImport("crypt32.dll",SetLastError = true)]
        public static extern bool CryptDecodeObject(
            uint dwCertEncodingType,
            IntPtr lpszStructType,
            IntPtr pbEncoded,
            uint cbEncoded,
            uint dwFlags,
            IntPtr pvStructInfo,
            ref uint pcbStructInfo);

        [DllImport("crypt32.dll",SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern uint CertNameToStrW(
            uint dwCertEncodingType,
            IntPtr pName,
            uint dwStrType,
            IntPtr psz,
            uint csz);

        /// <summary>
        /// ANSI strings; passing null for container or provider marshals as a null pointer, which
        /// selects the default container or provider.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Ansi)]
        public static extern bool CryptAcquireContextA(
            ref IntPtr hProv,
            string pszContainer,
            string pszProvider,
            uint dwProvType,
            uint dwFlags);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool CryptAcquireContextW(
            ref IntPtr hProv,
            IntPtr pszContainer,
            IntPtr pszProvider,
            uint dwProvType,
            uint dwFlags);

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool CryptReleaseContext(
            IntPtr hProv,
            uint dwFlags);

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool CryptCreateHash(
            IntPtr hProv,
            uint Algid,
            IntPtr hKey,
            uint dwFlags,
            ref IntPtr phHash);

        /// <summary>
        /// Two overloads differ only in how the data is passed: an unmanaged pointer, or a managed
        /// byte array that is pinned for the call.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool CryptHashData(
            IntPtr hHash,
            IntPtr pbData,
            uint dataLen,
            uint dwFlags);

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool CryptHashData(
            IntPtr hHash,
            Byte[] pbData,
            uint dataLen,
            uint dwFlags);

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool CryptSignHash(
            IntPtr hHash,
            uint dwKeySpec,
            IntPtr sDescription,
            uint dwFlags,
            IntPtr pbSignature,
            ref uint dataLen);

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool CryptDestroyHash(IntPtr hHash);

        /// <summary>
        /// dataLen is in/out: on input the buffer size, on success the number of bytes written.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool CryptGetHashParam(
            IntPtr hHash,
            uint dwParam,
            Byte[] pbData,
            ref uint dataLen,
            uint dwFlags);

        /// <summary>
        /// Signs Data with the certificate context pSigningCert and returns the encoded message.
        /// Detached means the signature blob does not carry the content. AdditionalStore must not
        /// be null, because its Length is read; an empty array embeds only the signer. Flag is not
        /// read here. All unmanaged buffers are freed before returning or throwing, except on the
        /// early encode failure under UseTimestamp.
        /// </summary>
        public static byte[] CreateSignature(
            IntPtr pSigningCert,
            Certificate[] AdditionalStore,
            byte[] Data,
            string Flag,
            bool UseTimestamp,
            bool Detached,
            SignatureHashAlgorithmType Algorithm
            )
        {
            // A zero context pointer is rejected before any unmanaged allocation, so nothing needs
            // freeing on this throw.
            if (pSigningCert ==  System.IntPtr.Zero ) 
            {
                throw new System.NullReferenceException("Invalid certificate context!");
            }
            SignMessageParams cspm = new SignMessageParams();
            cspm.StructSize = (uint)System.Runtime.InteropServices.Marshal.SizeOf(typeof(SignMessageParams)); //size of the structure
            // Both encodings are requested, the usual combination for CryptoAPI message functions.
            cspm.EncodingType = (Pkcs7AsnEncoding | X509AsnEncoding);
            cspm.SigningCertContext = pSigningCert; //Pointer to a CERT_CONTEXT structure that contains the certificate of the signer.

            if (Detached) 
            {
                // Hash OID choice by Algorithm: the SHA-2 OIDs for SHA256/384/512, MD5 for MD5,
                // and SHA-1 (1.3.14.3.2.26) for any other value. Both branches end with the same
                // result for the same Algorithm.
                switch (Algorithm) 
                {
                    case SignatureHashAlgorithmType.SHA256:
                        cspm.HashAlgorithm.ObjectId = "2.16.840.1.101.3.4.2.1";
                        break;
                    case SignatureHashAlgorithmType.SHA384:
                        cspm.HashAlgorithm.ObjectId = "2.16.840.1.101.3.4.2.2";
                        break;
                    case SignatureHashAlgorithmType.SHA512:
                        cspm.HashAlgorithm.ObjectId = "2.16.840.1.101.3.4.2.3";
                        break;
                    case SignatureHashAlgorithmType.MD5:
                        cspm.HashAlgorithm.ObjectId = Md5Oid;
                        break;                    
                    default:
                        cspm.HashAlgorithm.ObjectId = "1.3.14.3.2.26";
                        break;
                }
            }
            else 
            {
                // Assigned before the switch, but every case, including default, overwrites it.
                cspm.HashAlgorithm.ObjectId = Md5Oid;
                switch (Algorithm) 
                {
                    case SignatureHashAlgorithmType.SHA256:
                        cspm.HashAlgorithm.ObjectId = "2.16.840.1.101.3.4.2.1";
                        break;
                    case SignatureHashAlgorithmType.SHA384:
                        cspm.HashAlgorithm.ObjectId = "2.16.840.1.101.3.4.2.2";
                        break;
                    case SignatureHashAlgorithmType.SHA512:
                        cspm.HashAlgorithm.ObjectId = "2.16.840.1.101.3.4.2.3";
                        break;
                    case SignatureHashAlgorithmType.MD5:
                        cspm.HashAlgorithm.ObjectId = Md5Oid;
                        break;                    
                    default:
                        cspm.HashAlgorithm.ObjectId = "1.3.14.3.2.26";
                        break;                                        
                }                
            }
            // No algorithm parameters are sent; a zero length with a null pointer is an empty
            // blob.
            cspm.HashAlgorithm.Parameters.Length = 0;
            cspm.HashAlgorithm.Parameters.Data = System.IntPtr.Zero;

            // Certificates to embed: the signer first, then each additional certificate. For
            // example, two additional certificates on a 64-bit process give a count of 3, a
            // 24-byte buffer, and entries at offsets 0, 8 and 16.
            cspm.CertificateCount = (uint) (1 + AdditionalStore.Length); //Count of CERT_CONTEXT pointers in the Certificates member.
            IntPtr tmpStore = System.Runtime.InteropServices.Marshal.AllocHGlobal((1 + AdditionalStore.Length) * System.Runtime.InteropServices.Marshal.SizeOf(typeof(IntPtr)));
            System.Runtime.InteropServices.Marshal.WriteIntPtr (tmpStore, pSigningCert);

            for (int k=0; k < AdditionalStore.Length; k++) 
            {
                // Offset k+1 slots skips slot 0, which already holds the signer.
                System.Runtime.InteropServices.Marshal.WriteIntPtr(tmpStore, (System.IntPtr.Size*(k+1)) , AdditionalStore[k].Handle );
            }
            cspm.Certificates = tmpStore; //Pointer to an array of pointers to CERT_CONTEXT structures that contain certificates to be encoded and included in the SignedData message.

            cspm.AuthAttributeCount = 0;
            cspm.AuthAttributes = System.IntPtr.Zero;

            cspm.UnauthAttributeCount = 0;
            cspm.UnauthAttributes = System.IntPtr.Zero;

            // These start as zero so the cleanup code can tell which optional timestamp buffers
            // were allocated.
            IntPtr pValueBlob = System.IntPtr.Zero;
            IntPtr pSignTimeAttribute = System.IntPtr.Zero;
            IntPtr pbData = System.IntPtr.Zero;

            string signTimeOID = "1.2.840.113549.1.9.5";
            // The signing-time OID is used twice: as the struct type for CryptEncodeObject, and as
            // the attribute's ObjectId. That is why it is freed only after CryptSignMessage
            // finishes.
            IntPtr lpszStructType = Marshal.StringToHGlobalAnsi(signTimeOID);

            if (UseTimestamp) 
            {
                // ToFileTime converts the current time to a UTC file time, 100-nanosecond ticks
                // since 1601. The eight bytes match the FileTime layout.
                long l = System.DateTime.Now.ToFileTime();

                IntPtr pFileTimeStruct = Marshal.AllocHGlobal(8); //local time
                Marshal.WriteInt64(pFileTimeStruct, l); //local time

                uint cbData = 0;

                // First encode call with a null output only measures the encoded size into cbData.
                if (CryptEncodeObject(Pkcs7AsnEncoding | X509AsnEncoding, lpszStructType, pFileTimeStruct, System.IntPtr.Zero, ref cbData) == false)
                {
                    int lastError = GetLastError();
                    Marshal.FreeHGlobal(pFileTimeStruct);
                    throw new System.ComponentModel.Win32Exception(lastError);
                }
                
                // One byte more than the measured size is allocated; the second call rewrites
                // cbData with the actual length, which becomes the blob length.
                pbData = System.Runtime.InteropServices.Marshal.AllocHGlobal((int)cbData + 1);

                CryptEncodeObject(Pkcs7AsnEncoding | X509AsnEncoding, lpszStructType, pFileTimeStruct, pbData, ref cbData);

                Marshal.FreeHGlobal(pFileTimeStruct);

                // One authenticated attribute holding one value: the DER-encoded signing time,
                // wrapped in a blob and then in an attribute whose Values points at that blob.
                cspm.AuthAttributeCount = 1;

                NameBlob signTimeValue = new NameBlob();
                signTimeValue.Length = (int)cbData;
                signTimeValue.Data = pbData;

                pValueBlob = System.Runtime.InteropServices.Marshal.AllocHGlobal(Marshal.SizeOf(typeof(NameBlob)));
                Marshal.StructureToPtr(signTimeValue, pValueBlob, true);

                CryptAttribute signTimeAttribute = new CryptAttribute();
                signTimeAttribute.ObjectId = lpszStructType;
                signTimeAttribute.ValueCount = 1;
                signTimeAttribute.Values = pValueBlob;

                pSignTimeAttribute = System.Runtime.InteropServices.Marshal.AllocHGlobal(Marshal.SizeOf(typeof(CryptAttribute)));
                Marshal.StructureToPtr(signTimeAttribute, pSignTimeAttribute, true);

                // Without UseTimestamp the count and pointer stay 0 and zero, so no signed
                // attributes are added.
                cspm.AuthAttributes = pSignTimeAttribute;
            }

            cspm.InnerContentType = 0;
            cspm.CrlCount = 0;
            cspm.Flags = 0;
            cspm.HashAuxInfo = System.IntPtr.Zero;
            
            // The content is copied into unmanaged memory because CryptSignMessage takes an array
            // of raw pointers with a matching array of lengths.
            IntPtr dataPtr = Marshal.AllocHGlobal(Data.Length);  //the message you want to sign            
            Marshal.Copy(Data, 0, dataPtr, Data.Length);
            
            {
                IntPtr[] rgpbToBeSigned = { dataPtr };
                uint[] rgcbToBeSigned = { (uint) Data.Length };
                uint signedBlobLength = 0;
                // Size-only call: with a null output buffer, signedBlobLength receives the
                // required size.
                bool success = CryptSignMessage(ref cspm, Detached, 1, rgpbToBeSigned, rgcbToBeSigned, System.IntPtr.Zero, ref signedBlobLength);
                if (!success) 
                {
                    // The error is read before FreeHGlobal, which could overwrite the last-error
                    // value.
                    int lastError = GetLastError();

                    Marshal.FreeHGlobal (dataPtr);
                    Marshal.FreeHGlobal (tmpStore);
                    Marshal.FreeHGlobal (lpszStructType);

                    if (pbData != System.IntPtr.Zero) 
                    {
                        Marshal.FreeHGlobal(pbData);
                        pbData = System.IntPtr.Zero;
                    }

                    if (pValueBlob != System.IntPtr.Zero) 
                    {
                        Marshal.FreeHGlobal (pValueBlob);
                        pValueBlob = System.IntPtr.Zero;
                    }

                    if (pSignTimeAttribute != System.IntPtr.Zero) 
                    {
                        Marshal.FreeHGlobal (pSignTimeAttribute);
                        pSignTimeAttribute = System.IntPtr.Zero;
                    }
                
                    throw new System.ComponentModel.Win32Exception(lastError);
                }
                
                IntPtr pointerSignedBlob = Marshal.AllocHGlobal((int) signedBlobLength);
                // Second call fills the buffer and may lower signedBlobLength to the exact length.
                // The input and attribute buffers are freed right after it, whether or not it
                // succeeded.
                success = CryptSignMessage(ref cspm, Detached, 1, rgpbToBeSigned, rgcbToBeSigned, pointerSignedBlob, ref signedBlobLength);
                Marshal.FreeHGlobal (dataPtr);
                Marshal.FreeHGlobal (tmpStore);
                Marshal.FreeHGlobal (lpszStructType);
                if (pbData != System.IntPtr.Zero) 
                {
                    Marshal.FreeHGlobal(pbData);
                    pbData = System.IntPtr.Zero;
                }

                if (pValueBlob != System.IntPtr.Zero) 
                {
                    Marshal.FreeHGlobal (pValueBlob);
                    pValueBlob = System.IntPtr.Zero;
                }

                if (pSignTimeAttribute != System.IntPtr.Zero) 
                {
                    Marshal.FreeHGlobal (pSignTimeAttribute);
                    pSignTimeAttribute = System.IntPtr.Zero;
                }

                if(!success) 
                {
                    int err = GetLastError();
                    Marshal.FreeHGlobal (pointerSignedBlob);
                    throw new System.ComponentModel.Win32Exception(err);
                }
                
                // Only signedBlobLength bytes are copied, the length reported by the second call.
                byte[] returnBuffer = new byte[signedBlobLength];
                Marshal.Copy(pointerSignedBlob, returnBuffer, 0, (int) signedBlobLength);
                Marshal.FreeHGlobal (pointerSignedBlob);
                return returnBuffer;
            }
        }

        /// <summary>
        /// Encrypts pMessage for every recipient certificate context in pRecepientCerts and returns
        /// the encoded message. An algo value with no case keeps the RC2 OID set as the default.
        /// The provider context acquired here is released on both the success and failure paths
        /// after encryption.
        /// </summary>
        internal static byte[] EncryptMessage(IntPtr[] pRecepientCerts, byte[] pMessage, EncryptionAlgorithmType algo)
        {
            // Passed as the provider type argument (1) of CryptAcquireContextA, not as its flags.
            uint dwCryptAcquireContextFlags = 1;
            // The well-known CBC OIDs for RC2, RC4, DES, 3DES and AES-128/192/256, chosen by the
            // switch below.
            string ContentEncryptionAlgorithmObjId = "1.2.840.113549.3.2";
            switch (algo)
            {
                case EncryptionAlgorithmType.ENCRYPTION_ALGORITHM_RC2:
                    ContentEncryptionAlgorithmObjId = "1.2.840.113549.3.2";
                    break;
                case EncryptionAlgorithmType.ENCRYPTION_ALGORITHM_RC4:
                    ContentEncryptionAlgorithmObjId = "1.2.840.113549.3.4";
                    break;
                case EncryptionAlgorithmType.ENCRYPTION_ALGORITHM_DES:
                    ContentEncryptionAlgorithmObjId = "1.3.14.3.2.7";
                    break;
                case EncryptionAlgorithmType.ENCRYPTION_ALGORITHM_3DES:
                    ContentEncryptionAlgorithmObjId = "1.2.840.113549.3.7";
                    break;
                case EncryptionAlgorithmType.ENCRYPTION_ALGORITHM_AES128:
                    ContentEncryptionAlgorithmObjId = "2.16.840.1.101.3.4.1.2";
                    break;
                case EncryptionAlgorithmType.ENCRYPTION_ALGORITHM_AES192:
                    ContentEncryptionAlgorithmObjId = "2.16.840.1.101.3.4.1.22";
                    break;
                case EncryptionAlgorithmType.ENCRYPTION_ALGORITHM_AES256:
                    ContentEncryptionAlgorithmObjId = "2.16.840.1.101.3.4.1.42";
                    break;
            }

            uint CRYPT_NEWKEYSET = 0x00000008;
            uint dwMessageEncodingFlags = X509AsnEncoding | Pkcs7AsnEncoding;
            uint cbBinaryBlob = (uint)pMessage.Length;
            uint dwEncryptedBlob = 0;
            IntPtr cryptprov = new IntPtr(0);

            // Up to four attempts to get a provider on the default container: plain, then
            // CRYPT_NEWKEYSET, then the machine keyset, then both flags. The first success stops
            // the sequence. If all fail, the parameterless Win32Exception uses the last Win32
            // error.
            bool retValue = CryptAcquireContextA(ref cryptprov, null, null, dwCryptAcquireContextFlags, 0);
            if (!retValue) 
            {                
                retValue = CryptAcquireContextA(ref cryptprov, null, null, dwCryptAcquireContextFlags, CRYPT_NEWKEYSET);
                if (!retValue) 
                {
                    retValue = CryptAcquireContextA(ref cryptprov, null, null, dwCryptAcquireContextFlags, CRYPT_MACHINE_KEYSET);
                    if (!retValue)
                    {
                        retValue = CryptAcquireContextA(ref cryptprov, null, null, dwCryptAcquireContextFlags, (CRYPT_NEWKEYSET | CRYPT_MACHINE_KEYSET));
                        if (!retValue) {
                            throw new System.ComponentModel.Win32Exception();
                        }
                    }
                }
            }

            EncryptMessageParams cpem = new EncryptMessageParams();

            cpem.StructSize = (uint) Marshal.SizeOf(typeof(EncryptMessageParams));
            cpem.EncodingType = dwMessageEncodingFlags;
            // The acquired provider is handed to the encrypt call and must stay open until the
            // second CryptEncryptMessage returns.
            cpem.CryptProvider = cryptprov;
            cpem.ContentEncryptionAlgorithm.ObjectId = ContentEncryptionAlgorithmObjId;
            cpem.ContentEncryptionAlgorithm.Parameters.Length = 0;
            cpem.ContentEncryptionAlgorithm.Parameters.Data = System.IntPtr.Zero;
            cpem.EncryptionAuxInfo= System.IntPtr.Zero;
            cpem.Flags = 0;
            cpem.InnerContentType = 0;

            IntPtr pointerBinaryBlob = Marshal.AllocHGlobal(pMessage.Length);
            Marshal.Copy(pMessage, 0, pointerBinaryBlob, pMessage.Length);

            // Size-only call; dwEncryptedBlob receives the needed output length.
            bool success = CryptEncryptMessage(ref cpem, 
                (uint) pRecepientCerts.Length, 
                pRecepientCerts, 
                pointerBinaryBlob, 
                cbBinaryBlob, 
                System.IntPtr.Zero , ref dwEncryptedBlob);

            if (!success) 
            {
                int lastError = GetLastError();
                Marshal.FreeHGlobal(pointerBinaryBlob);
                CryptReleaseContext(cryptprov, 0);
                throw new System.ComponentModel.Win32Exception(lastError);
            }

            IntPtr pointerEncryptedBlob = Marshal.AllocHGlobal((int)dwEncryptedBlob);
            // Same parameters with a real buffer; dwEncryptedBlob is updated to the length
            // actually written.
            success = CryptEncryptMessage(ref cpem, (uint)pRecepientCerts.Length,
                                            pRecepientCerts,
                                            pointerBinaryBlob,
                                            cbBinaryBlob,
                                            pointerEncryptedBlob,
                                            ref dwEncryptedBlob);
            Marshal.FreeHGlobal(pointerBinaryBlob);
            // The provider is released before the result is checked, so the failure branch below
            // frees only the output buffer.
            CryptReleaseContext(cryptprov, 0);

            if (!success) 
            {
                int lastError = GetLastError();
                Marshal.FreeHGlobal(pointerEncryptedBlob);
                throw new Win32Exception(lastError);
            }
            byte[] returnBuffer = new byte[dwEncryptedBlob];

            Marshal.Copy(pointerEncryptedBlob, returnBuffer, 0, (int)dwEncryptedBlob);
            Marshal.FreeHGlobal(pointerEncryptedBlob);
            return returnBuffer;
        }        

        /// <summary>
        /// Returns the error code the runtime saved after the last SetLastError import call.
        /// Callers read it before any other native call so it is not overwritten.
        /// </summary>
        public static int GetLastError()
		{
			return System.Runtime.InteropServices.Marshal.GetLastWin32Error();
		}

        /// <summary>
        /// Always computes MD5 on the managed path; algid is used only if that path throws. A null
        /// or empty extra hashes data alone. Otherwise the result equals MD5 of data followed by
        /// extra. If data is null the managed calls throw, and the fallback returns null for null
        /// data.
        /// </summary>
        internal static byte[] ComputeMd5Hash(uint algid, byte[] data, byte[] extra)
        {
            try
            {
            	MD5CryptoServiceProvider hashObj = new MD5CryptoServiceProvider();

                if (extra == null)
                    {
	                    byte[] bData = hashObj.ComputeHash(data);
	                    hashObj.Clear();
	                    return bData;
	                }

                if (extra.Length == 0)
                    {
                        byte[] bData = hashObj.ComputeHash(data);
                        hashObj.Clear();
                        return bData;
                    }

                    // Feeds data as a non-final block, writing its copy back onto data itself. The
                    // final block then adds extra and finishes the digest that Hash returns.
                    hashObj.TransformBlock (data, 0, data.Length, data, 0);
                    hashObj.TransformFinalBlock (extra, 0, extra.Length);
                    byte[] nData = hashObj.Hash;
                    hashObj.Clear();
                    return nData;
            }
            catch(System.Exception)
            { }

            return ComputeCapiHash(algid, data, extra);
        }

        /// <summary>
        /// Hashes data, then extra if it is non-empty, through a CryptoAPI hash object and returns
        /// the digest bytes. algid 0 means MD5 (0x8003). SHA-256 (0x800C) switches to the AES
        /// provider of type 24, and every other value uses the RSA full provider. A null or empty
        /// data returns null rather than a digest of nothing.
        /// </summary>
        internal static byte[] ComputeCapiHash(uint algid, byte[] data, byte[] extra)
        {
            uint PROV_RSA_FULL = 1;
            uint PROV_RSA_AES  = 24;
            uint CALG_MD5 = 0x8003;
            uint CALG_SHA256 = 0x800C;
            uint HP_HASHVAL = 0x0002;
            IntPtr hCSP = System.IntPtr.Zero;
            uint provType = PROV_RSA_FULL;
            uint hashType = CALG_MD5;
            uint CRYPT_VERIFYCONTEXT = 0xF0000000;
            string pwszProviderName = null;
            uint CRYPT_NEWKEYSET    = 0x00000008;
            if (algid == 0)
            {
                algid = hashType;
            }

            if (algid == CALG_SHA256)
            {
                pwszProviderName = "Microsoft Enhanced RSA and AES Cryptographic Provider";
                provType = PROV_RSA_AES;
            }

            // CRYPT_VERIFYCONTEXT asks for a context without a stored key pair. The retry adds
            // CRYPT_NEWKEYSET; addition equals OR here because the bits do not overlap.
            bool success = CryptAcquireContextA(ref hCSP, null, pwszProviderName, provType, CRYPT_VERIFYCONTEXT);
            if (!success)
                {
                    success = CryptAcquireContextA(ref hCSP, null, pwszProviderName, provType, CRYPT_VERIFYCONTEXT + CRYPT_NEWKEYSET);
                    if (!success) {
                        throw new System.ComponentModel.Win32Exception();
                    }
                }


            IntPtr hHash = System.IntPtr.Zero;
            int err;
            if (!CryptCreateHash(hCSP, algid, System.IntPtr.Zero, 0, ref hHash))
            {
                err = GetLastError();
                CryptReleaseContext(hCSP, 0);
                throw new System.ComponentModel.Win32Exception(err);
            }

            // The hash object is created first, so these early returns destroy it and release the
            // provider before returning null.
            if (data == null)
            {
                CryptDestroyHash(hHash);
                CryptReleaseContext(hCSP, 0);
                return null;
            }

            if (data.Length == 0)
            {
                CryptDestroyHash(hHash);
                CryptReleaseContext(hCSP, 0);
                return null;
            }

            if (!CryptHashData(hHash, data, (uint)data.Length, 0))
            {
                err = GetLastError();
                CryptDestroyHash(hHash);
                CryptReleaseContext(hCSP, 0);
                throw new System.ComponentModel.Win32Exception(err);
            }


            // extra is optional; hashing it after data produces the digest of the two arrays
            // joined in that order.
            if (extra != null && extra.Length > 0)
            {
                if (!CryptHashData(hHash, extra, (uint)extra.Length, 0))
                {
                    err = GetLastError();
                    CryptDestroyHash(hHash);
                    CryptReleaseContext(hCSP, 0);
                    throw new System.ComponentModel.Win32Exception(err);
                }
            }


            uint cbHashSize;
            // 128 bytes covers the digests this code requests. cbHashSize returns the real size,
            // for example 16 for MD5 or 32 for SHA-256, and only that many bytes are copied out.
            byte[] senderHashValue = new byte[128];
            cbHashSize = 128;
            if (!CryptGetHashParam(hHash, HP_HASHVAL, senderHashValue, ref cbHashSize, 0))
            {
                err = GetLastError();
                CryptDestroyHash(hHash);
                CryptReleaseContext(hCSP, 0);
                throw new System.ComponentModel.Win32Exception(err);
            }

            byte[] hashValueReturn = new byte[cbHashSize];
            System.Buffer.BlockCopy(senderHashValue, 0, hashValueReturn, 0, (int)cbHashSize);

            // Hash object and provider are released on success as well as on every failure path
            // above.
            CryptDestroyHash(hHash);
            CryptReleaseContext(hCSP, 0);

            return hashValueReturn;
        }
    }
}
