/*
 * Declares the Windows SSPI entry points from Secur32.dll, plus the numeric constants and
 * sequential structs their callers pass in and out, for use with the package named by
 * SecurityProviderName. The usual SSPI order applies. Query the package, acquire a credentials
 * handle, and call InitializeSecurityContextW until it stops asking to continue. Then query stream
 * sizes, encrypt and decrypt messages, and finally delete the context and free the credentials.
 * Every pointer argument is an IntPtr, so callers copy strings and buffers into unmanaged memory
 * themselves and release them afterwards.
 */
namespace EASendMail
{
    using System;
    using System.Runtime.InteropServices;
    using System.Runtime.CompilerServices;

    internal class SecurityInterop
    {
        /// <summary>
        /// The package name for the calls below, which take names only as IntPtr, so it has to be
        /// copied to unmanaged memory as a UTF-16 string for the W entry points.
        /// </summary>
        public static readonly string SecurityProviderName = "Microsoft Unified Security Protocol Provider";
        public static readonly uint SspiFlagsMask = 0xa400;
        public static readonly uint BufferTypeData = 1;
        public static readonly uint BufferTypeToken = 2;
        public static readonly uint BufferTypeParams = 3;
        public static readonly uint BufferTypePadding = 4;
        /// <summary>
        /// ANDing a status with this mask keeps its top four bits: StatusWrongPrincipal 0x80090318
        /// gives 0x80000000, while StatusContinueNeeded 0x90312 and the other two continue/complete
        /// codes give 0.
        /// </summary>
        public static readonly uint SecurityErrorMask = 0xf0000000;
        public static readonly uint ContextFlagConfidentiality = 16;
        public static readonly uint ContextFlagReplayDetect = 8;
        public static readonly uint ContextFlagSequence = 16;
        public static readonly uint ContextFlagMutualAuth = 0x20;
        public static readonly uint ContextFlagsSequenceMutual = ContextFlagSequence | ContextFlagMutualAuth;
        public static readonly uint ContextFlagStream = 4;
        public static readonly uint ContextFlagUseSessionKey = 0x40;
        public static readonly uint ContextFlagIdentify = 0x80;
        public static readonly uint ContextFlagsSessionIdentify = ContextFlagUseSessionKey | ContextFlagIdentify;
        public static readonly uint CredentialUseOutbound = 4;
        public static readonly uint CredentialUseInbound = 8;
        public static readonly uint CredentialUseBoth = CredentialUseOutbound | CredentialUseInbound;
        public static readonly uint NoFlags = 0;
        /// <summary>
        /// The native functions return int while these codes are uint, so compare through a cast
        /// such as (uint)status; 0x80090318 is larger than int.MaxValue and is negative when held
        /// in an int.
        /// </summary>
        public static readonly uint StatusContinueNeeded = 0x90312;
        public static readonly uint StatusCompleteNeeded = 0x90314;
        public static readonly uint StatusCompleteAndContinue = 0x90313;
        public static readonly uint StatusWrongPrincipal = 0x80090318;
        public static readonly uint StatusIncompleteCredentials = 0x90320;
        public static readonly uint SecurityNativeDataRep = 4;
        public static readonly uint ProtocolVersionTwo = 2;
        public static readonly uint TokenBufferSize = 8;
        public static readonly uint ChannelBindingFlag = 4;
        public static readonly uint DelegationFlag = 0x10;
        public static readonly uint ExtendedErrorFlag = 0x100;
        public static readonly uint StreamFlagOne = 0x4000;
        public static readonly uint StreamFlagTwo = 0x8000;
        public static readonly uint MessageFlagSealed = 0x10;
        public static readonly uint SignFlagNone = 0;
        public static readonly uint SignFlagDefault = 0;
        public static readonly uint SequenceNumberFirst = 1;
        public static readonly uint SequenceNumberSecond = 2;
        public static readonly uint SecurityLevelFive = 5;
        public static readonly uint SecurityLevelSix = 6;
        public static readonly uint SecurityLevelSeven = 7;
        public static readonly uint SecurityLevelEighty = 89;
        public static readonly int SecurityVersion = 2;

        /// <summary>
        /// The W and A variants take the package name as a pointer to a wide or an ANSI string. On
        /// success ppPackageInfo points at a SecPkgInfo block owned by SSPI that must be released
        /// with FreeContextBuffer.
        /// </summary>
        [DllImport("Secur32.dll", CharSet = CharSet.Unicode, SetLastError=true)]
        public static extern int QuerySecurityPackageInfoW(IntPtr pszPackageName, ref IntPtr ppPackageInfo);

        [DllImport("Secur32.dll", CharSet = CharSet.Unicode, SetLastError=true)]
        public static extern int QuerySecurityPackageInfoA(IntPtr pszPackageName, ref IntPtr ppPackageInfo);

        /// <summary>
        /// Releases memory that SSPI allocated for the caller, such as the package info block
        /// above; it must not be given memory allocated by managed code.
        /// </summary>
        [DllImport("Secur32.dll", CharSet = CharSet.Auto, SetLastError=true)]
        public static extern int FreeContextBuffer(IntPtr pvContextBuffer);

        /// <summary>
        /// On success phCredential receives a handle that stays valid until it is passed to
        /// FreeCredentialsHandle; pAuthData is an unmanaged pointer to package-specific credential
        /// data.
        /// </summary>
        [DllImport("Secur32.dll", CharSet = CharSet.Unicode, SetLastError=true)]
        public static extern int AcquireCredentialsHandleW(IntPtr pszPrincipal, IntPtr pszPackage, uint fCredentialUse, IntPtr pvLogonId, IntPtr pAuthData, IntPtr pGetKeyFn, IntPtr pvGetKeyArgument, ref SecHandle phCredential, IntPtr ptsExpiry);

        /// <summary>
        /// Called once per handshake round: phContext is IntPtr.Zero on the first call and points
        /// to the existing context afterwards. pInput and pOutput point to SecBufferDesc blocks.
        /// The return value says whether another round (StatusContinueNeeded) or a
        /// CompleteAuthToken call (StatusCompleteNeeded) is still required.
        /// </summary>
        [DllImport("Secur32.dll", CharSet = CharSet.Unicode, SetLastError=true)]
        public static extern int InitializeSecurityContextW(ref SecHandle phCredential, IntPtr phContext, IntPtr pszTargetName, uint fContextReq, uint reserved1, uint targetDataRep, IntPtr pInput, uint reserved2, ref SecHandle phNewContext, IntPtr pOutput, ref uint pfContextAttr, IntPtr ptsExpiry);

        [DllImport("Secur32.dll", CharSet = CharSet.Unicode, SetLastError=true)]
        public static extern int CompleteAuthToken(ref SecHandle phContext, IntPtr pToken);

        [DllImport("Secur32.dll", CharSet = CharSet.Unicode, SetLastError=true)]
        public static extern int DeleteSecurityContext(ref SecHandle phContext);

        [DllImport("Secur32.dll", CharSet = CharSet.Unicode, SetLastError=true)]
        public static extern int FreeCredentialsHandle(ref SecHandle phCredential);

        /// <summary>
        /// Writes the attribute selected by ulAttribute into pBuffer, which must point to unmanaged
        /// memory at least as large as the matching struct, for example StreamSizes.
        /// </summary>
        [DllImport("Secur32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int QueryContextAttributes(ref SecHandle phContext, uint ulAttribute, IntPtr pBuffer);

        /// <summary>
        /// Both this and DecryptMessage work in place on the buffers described by pMessage; each
        /// SecBuffer must point to unmanaged memory, and the call may rewrite its ByteCount and
        /// BufferType.
        /// </summary>
        [DllImport("Secur32.dll", EntryPoint = "EncryptMessage", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int EncryptMessage(ref SecHandle phContext, uint fQOP, ref SecBufferDesc pMessage, uint messageSeqNo);

        [DllImport("Secur32.dll", EntryPoint = "DecryptMessage", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int DecryptMessage(ref SecHandle phContext, ref SecBufferDesc pMessage, uint messageSeqNo, ref uint pfQOP);

        /// <summary>
        /// C# structs default to sequential layout, so the field order and types of the structs
        /// below mirror the native definitions and must not be reordered. This pair of
        /// pointer-sized values is taken by ref so native code can write a new handle into the
        /// caller's variable.
        /// </summary>
        public struct SecHandle
        {
            public IntPtr Lower;
            public IntPtr Upper;
        }

        public struct SecPkgAttributes
        {
            public uint Attributes;
            public IntPtr Value;
        }

        /// <summary>
        /// ByteCount is the buffer's length in bytes, BufferType is one of the BufferType* values
        /// above, and Data is an unmanaged pointer.
        /// </summary>
        public struct SecBuffer
        {
            public uint ByteCount;
            public uint BufferType;
            public IntPtr Data;
        }

        /// <summary>
        /// Filled by QueryContextAttributes. HeaderSize and TrailerSize give the room to reserve
        /// around each message passed to EncryptMessage, and MaxMessageSize caps the data part.
        /// </summary>
        public struct StreamSizes
        {
            public uint HeaderSize;
            public uint TrailerSize;
            public uint MaxMessageSize;
            public uint BufferCount;
            public uint BlockSize;
        }

        /// <summary>
        /// Buffers points to BufferCount consecutive SecBuffer structs laid out in unmanaged
        /// memory.
        /// </summary>
        public struct SecBufferDesc
        {
            public uint Version;
            public uint BufferCount;
            public IntPtr Buffers;
        }

        public struct SchannelCredentials
        {
            public uint Version;
            public uint CredentialCount;
            public uint CertificateCount;
            public IntPtr CertificatesPtr;
            public uint MappersCount;
            public IntPtr MappersPtr;
            public IntPtr AlgorithmsPtr;
            public IntPtr RootStore;
            public IntPtr Reserved1;
            public IntPtr Reserved2;
        }

        public struct SchannelSessionInfo
        {
            public uint Version;
            public uint Reserved;
            public IntPtr RootStore;
            public IntPtr Mapper;
            public uint Count;
            public IntPtr Algorithms;
            public uint StrengthFlags;
            public IntPtr Context;
            public uint Protocol;
            public uint Flags;
            public uint ExpiryLow;
            public uint ExpiryHigh;
            public uint KeySize;
            public uint Timeout;
        }

        /// <summary>
        /// Groups the context and credentials handles with flags for whether the context exists,
        /// whether negotiation finished and whether the stream is up. Being a struct, it is copied
        /// on assignment, so updates must be made to the stored instance, not to a local copy.
        /// </summary>
        public struct SecurityContextState
        {
            public bool IsContextAlive;
            public bool IsCompleted;
            public bool IsStreamEstablished;
            public SecHandle Handle;
            public SecHandle CredentialsHandle;
        }

        /// <summary>
        /// The layout of the block QuerySecurityPackageInfo returns; Name and Comment point to
        /// strings inside that same SSPI-owned block, so read them before calling
        /// FreeContextBuffer.
        /// </summary>
        public struct SecPkgInfo
        {
            public uint Capabilities;
            public ushort Version;
            public ushort RpcId;
            public uint MaxTokenSize;
            public IntPtr Name;
            public IntPtr Comment;
        }

        public struct SecPkgCredentialsInfo
        {
            public IntPtr Handle;
            public uint Reserved;
        }

        /// <summary>
        /// Its fields are private, so the value can only stay zero-initialized or be filled by
        /// native code writing to it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct LargeInteger
        {
            private uint lowPart;
            private int highPart;
            private IntPtr reserved;
        }

        /// <summary>
        /// Each string is an unmanaged pointer with its own length field, because the pointer
        /// itself carries no length.
        /// </summary>
        public struct AuthIdentity
        {
            public IntPtr User;
            public uint UserLength;
            public IntPtr Domain;
            public uint DomainLength;
            public IntPtr Password;
            public uint PasswordLength;
            public uint Flags;
        }
    }
}
