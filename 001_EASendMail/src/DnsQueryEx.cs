/*
 * Looks up the mail exchangers of a domain through the Windows DNS API and returns them as
 * SmtpServer objects ordered by ascending MX preference. Both QueryServers overloads keep only the
 * text after the last '@' and call DnsQuery_W for MX records. They then walk the returned native
 * linked list, reading each node through the 32-bit or 64-bit struct layout that matches the
 * process, free the list, and bubble-sort the managed copies. One overload sends the query to a
 * single given IPv4 DNS server; the other uses the system resolver. A result of 9501 is answered
 * with the host itself as the only server, once it resolves through Dns.GetHostEntry.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Collections;
using System.Runtime.InteropServices;
using System.ComponentModel;

namespace EASendMail
{
	/// <summary>
	///	Query MX record from DNS server
	/// </summary>
	public sealed class DnsQueryEx
	{
		#region DNS structures and constants


		/// <summary>
		/// Record type codes; only Mx is requested and matched while walking the result list.
		/// </summary>
		private enum DnsRecordType : int
		{
			A     = 0x0001,
			CName = 0x0005,
			Mx    = 0x000F,
			Srv   = 0x0021
		}

		/// <summary>
		/// Leading fields of a native record on 32-bit: two 4-byte pointers, then the type word.
		/// This is enough to read the type and the next link before deciding whether the full
		/// record layout applies.
		/// </summary>
		[StructLayout(LayoutKind.Explicit)]
		private struct DnsRecordHeader32
		{
			[FieldOffset(0)]
			public IntPtr Next;
			[FieldOffset(4)]
			public IntPtr Name;
			[FieldOffset(8)]
			public short Type;
		}

		/// <summary>
		/// Same header for 64-bit processes, where each pointer takes 8 bytes, so the type moves to
		/// offset 16.
		/// </summary>
		[StructLayout(LayoutKind.Explicit)]
		private struct DnsRecordHeader64
		{
			[FieldOffset(0)]
			public IntPtr Next;
			[FieldOffset(8)]
			public IntPtr Name;
			[FieldOffset(16)]
			public short Type;
		}

		/// <summary>
		/// Full 32-bit record. Fields sharing offset 24 overlay the per-type data union, so only
		/// the fields for the record's Type are meaningful. For MX the code reads NameExchange at
		/// 24 and Preference right after that 4-byte pointer, at 28.
		/// </summary>
		[StructLayout(LayoutKind.Explicit)]
		private struct DnsRecord32
		{
			[FieldOffset(0)]
			public IntPtr Next;
			[FieldOffset(4)]
			public IntPtr Name;
			[FieldOffset(8)]
			public short Type;
			[FieldOffset(10)]
			public short DataLength;
			[FieldOffset(12)]
			public uint Flags;
			[FieldOffset(16)]
			public uint Ttl;
			[FieldOffset(20)]
			public uint Reserved;
			[FieldOffset(24)]
			public uint DataUInt;
			[FieldOffset(24)]
			public IntPtr DataPointer;
			[FieldOffset(24)]
			public uint DataCount;
			[FieldOffset(28)]
			public IntPtr DataTail;
			[FieldOffset(24)]
			public IntPtr NameExchange;
			[FieldOffset(28)]
			public ushort Preference;
			[FieldOffset(30)]
			public ushort Pad;     // keep ptrs DWORD aligned
			[FieldOffset(24)]
			public IntPtr DataHandle;
			[FieldOffset(28)]
			public short DataShort;
			[FieldOffset(30)]
			public short DataShortPad;
			[FieldOffset(32)]
			public short DataShortThird;
			[FieldOffset(34)]
			public short DataShortFourth;
		}

		/// <summary>
		/// 64-bit counterpart: the header grows to 32 bytes, so the data union starts at 32, and
		/// the 8-byte NameExchange pointer pushes Preference to 40.
		/// </summary>
		[StructLayout(LayoutKind.Explicit)]
		private struct DnsRecord64
		{
			[FieldOffset(0)]
			public IntPtr Next;
			[FieldOffset(8)]
			public IntPtr Name;
			[FieldOffset(16)]
			public short Type;
			[FieldOffset(18)]
			public short DataLength;
			[FieldOffset(20)]
			public uint Flags;
			[FieldOffset(24)]
			public uint Ttl;
			[FieldOffset(28)]
			public uint Reserved;
			[FieldOffset(32)]
			public uint DataUInt;
			[FieldOffset(32)]
			public IntPtr DataPointer;
			[FieldOffset(32)]
			public uint DataCount;
			[FieldOffset(36)]
			public IntPtr DataTail;
			[FieldOffset(32)]
			public IntPtr NameExchange;
			[FieldOffset(40)]
			public ushort Preference;
			[FieldOffset(42)]
			public ushort Pad;     // keep ptrs DWORD aligned
			[FieldOffset(32)]
			public IntPtr DataHandle;
			[FieldOffset(40)]
			public short DataShort;
			[FieldOffset(42)]
			public short DataShortPad;
			[FieldOffset(44)]
			public short DataShortThird;
			[FieldOffset(46)]
			public short DataShortFourth;
		}

		/// <summary>
		/// Bit flags for the options argument of DnsQuery; both overloads pass None.
		/// </summary>
		private enum DnsQueryOptions : int
		{
			None                    = 0x00000000,
			AcceptTruncatedResponse = 0x00000001,
			UseTcpOnly              = 0x00000002,
			NoRecursion             = 0x00000004,
			BypassCache             = 0x00000008,
			NoWireQuery             = 0x00000010,
			NoLocalName             = 0x00000020,
			NoHostsFile             = 0x00000040,
			NoNetbtQuery            = 0x00000080,
			NoMulticast             = 0x00000100,
			ReturnMessage           = 0x00000200,
			DontCacheResponse       = 0x00001000,
			DontResetTtl            = 0x00100000,
			ReservedMask            = unchecked((int)0xFF000000)
		}

		/// <summary>
		/// Named values for nonzero results; any nonzero result other than 9501 reaches the caller
		/// as a Win32Exception carrying the raw code.
		/// </summary>
		private enum DnsResponseCode : int
		{
			NoError        = 0,
			FormatError    = 9001,
			ServerFailure  = 9002,
			NameError      = 9003,
			NotImplemented = 9004,
			Refused        = 9005,
			YxDomain       = 9006,
			YxRrset        = 9007,
			NxRrset        = 9008,
			NotAuth        = 9009,
			NotZone        = 9010,
			BadSig         = 9016,
			BadKey         = 9017,
			BadTime        = 9018
		}

		#endregion

		#region DNS API
		/// <summary>
		/// DnsQuery_W returns a status code rather than throwing. On success ppQueryResults
		/// receives the head of a linked record list that must be released with DnsRecordListFree.
		/// </summary>
		[DllImport("Dnsapi", EntryPoint="DnsQuery_W",
		CharSet=CharSet.Unicode, SetLastError=true)]
		private static extern int DnsQuery(
			System.IntPtr fqdn, 
			DnsRecordType qt,
			DnsQueryOptions opts,
			System.IntPtr ppDnsServerList,
			ref IntPtr ppQueryResults,
			System.IntPtr pdata
			);

		[DllImport("Dnsapi",  CharSet=CharSet.Auto, SetLastError=true)]
			private static extern void DnsRecordListFree(
			System.IntPtr pRecordList, 
			int FreeType
			);
		#endregion

		/// <summary>
		/// Constructor
		/// </summary>
		public DnsQueryEx()
		{
		}

		/// <summary>
		/// Query MX record of domain from specified Dns server List
		/// </summary>
		/// <param name="domain">query domain name</param>
        /// <param name="dnsServerIP">Dns server ip</param>
		/// <returns>SmtpServer List sorted by preference</returns>
		public static SmtpServer[] QueryServers(string domain, string dnsServerIP)
		{	
			string host = domain;
			int off = domain.LastIndexOf("@");
			if (off != -1)
			{
				host= domain.Substring(off + 1);
			}
			
			host = host.Trim();
			// IPAddress.Parse throws on text that is not an address. An IPv6 address yields 16
			// bytes and is rejected below, because the server list built here holds one 4-byte
			// address.
			IPAddress ipAddress=IPAddress.Parse(dnsServerIP);
			byte[] bytesA = ipAddress.GetAddressBytes();
			
			if (bytesA.Length > 4)
			{
				throw new Exception("Dns server must be IPv4 format!");
			}
			
			uint ip = 0;
			int i;
			for (i = 0; i < bytesA.Length; i++)
			{
				uint ipv4 = bytesA[i];
				ipv4 <<= 8*i;
				ip += ipv4;
			}
			// Builds a count-prefixed address array, with a 32-bit count of 1 at offset 0 followed
			// by the address at offset 4. DnsQuery receives it as its server-list argument.
			IntPtr serverList = Marshal.AllocHGlobal(128);
			Marshal.WriteInt32(serverList, 0, 1); // ip array size
			Marshal.WriteInt32(serverList, 4, unchecked((int)ip));	// ip data
			
			IntPtr pQueryResultsSet = IntPtr.Zero; 
			// A BSTR pointer addresses null-terminated UTF-16 text, the form in which DnsQuery_W
			// reads the name. It is freed right after the call, together with the server list.
			IntPtr hostPtr = Marshal.StringToBSTR(host); 

			int ret = DnsQuery(hostPtr, DnsRecordType.Mx,
				DnsQueryOptions.None, serverList, ref pQueryResultsSet, 
				IntPtr.Zero);

			Marshal.FreeHGlobal(serverList);
			Marshal.FreeBSTR(hostPtr);
			
			if (ret != 0) 
			{
				// For 9501 the method returns the host itself as the single server.
				// Dns.GetHostEntry throws if the name cannot be resolved, so that exception
				// reaches the caller instead. Any other nonzero code becomes a Win32Exception.
				if (ret == 9501)
				{
					// try looking for a "A" record
					IPHostEntry entry = Dns.GetHostEntry(host);
					SmtpServer[] aServers = new SmtpServer[1];
					aServers[0] = new SmtpServer(host);
					return aServers;
				}
				throw new Win32Exception(ret);
			}

			// Marshal.SizeOf of an IntPtr is 8 only in a 64-bit process, and this selects the
			// struct layouts whose offsets match the native records.
			bool is64 = (8 == Marshal.SizeOf(IntPtr.Zero));

			ArrayList smtpServerList = new ArrayList();
			IntPtr pMsg = pQueryResultsSet;
			// Walks the linked list until Next is null. The answer can hold non-MX records such as
			// CNAME, which are skipped after reading only their header.
			while (pMsg != IntPtr.Zero)
			{
				if (is64)
				{
					DnsRecordHeader64 rr = (DnsRecordHeader64)Marshal.PtrToStructure(pMsg, typeof(DnsRecordHeader64));
					if (rr.Type == (short)DnsRecordType.Mx)
					{
						DnsRecord64 rd =
							(DnsRecord64)Marshal.PtrToStructure(pMsg, typeof(DnsRecord64));
						// PtrToStringAuto copies the exchange name into managed memory, so the
						// SmtpServer stays valid after the native list is freed.
						string name = Marshal.PtrToStringAuto(rd.NameExchange);
						SmtpServer oMx = new SmtpServer(name);
						oMx.MXPreference = rd.Preference;
						smtpServerList.Add(oMx);
					}
					pMsg = rr.Next;
				}
				else
				{
					DnsRecordHeader32 rr = (DnsRecordHeader32)Marshal.PtrToStructure(pMsg, typeof(DnsRecordHeader32));
					if (rr.Type == (short)DnsRecordType.Mx)
					{
						DnsRecord32 rd =
							(DnsRecord32)Marshal.PtrToStructure(pMsg, typeof(DnsRecord32));
						string name = Marshal.PtrToStringAuto(rd.NameExchange);
						SmtpServer oMx = new SmtpServer(name);
						oMx.MXPreference = rd.Preference;
						smtpServerList.Add(oMx);
					}
					pMsg = rr.Next;
				}
				
			}
			
			// Frees the whole native chain at once. This must come after the walk, because every
			// Next and NameExchange pointer points into this memory.
			DnsRecordListFree(pQueryResultsSet, 1);
			SmtpServer[] aResult = new SmtpServer[smtpServerList.Count];
			// sort the servers by preference [MX lowest, MX@Preference =1 for example]
			for (i = 0; i < smtpServerList.Count; i++)
			{
				aResult[i] = smtpServerList[i] as SmtpServer;
			}
			smtpServerList.Clear();
			// Bubble sort ascending by MXPreference, repeating passes until one makes no swap;
			// equal preferences keep their list order. Preferences 20, 10, 30 become 10, 20, 30
			// after the first pass, and the second pass ends the loop. An empty or one-element
			// array ends after one pass.
			bool bChange = false;
			do
			{
				bChange = false;
				// bubble sort like there is virtually no data.
				for (int x = 0; x < aResult.Length - 1; x++)
				{
					SmtpServer a = aResult[x];
					SmtpServer b = aResult[x + 1];
					if (a.MXPreference > b.MXPreference)
					{
						aResult[x] = b;
						aResult[x + 1] = a;
						bChange = true;
					}
				}
			} while (bChange);
			return aResult;
		}

		/// <summary>
		/// Query MX record of domain
		/// </summary>
		/// <param name="domain">query domain name</param>
		/// <returns>SmtpServer List sorted by preference</returns>
		public static SmtpServer[] QueryServers(string domain)
		{	
			string host = domain;
			int off = domain.LastIndexOf("@");
			if (off != -1)
			{
				host= domain.Substring(off + 1);
			}
			
			host = host.Trim();
	
			IntPtr pQueryResultsSet = IntPtr.Zero; 
			IntPtr hostPtr = Marshal.StringToBSTR(host); 

			// A zero server-list pointer lets DnsQuery use the system's configured DNS servers;
			// apart from that, the query and result handling match the overload above.
			int ret = DnsQuery(hostPtr, DnsRecordType.Mx,
				DnsQueryOptions.None, IntPtr.Zero, ref pQueryResultsSet, 
				IntPtr.Zero);

			Marshal.FreeBSTR(hostPtr);
			
			if (ret != 0) 
			{
				// Same fallback as the other overload: 9501 returns the resolvable host as the
				// only server, and any other nonzero code throws Win32Exception.
				if (ret == 9501)
				{
					// try looking for a "A" record
					IPHostEntry entry = Dns.GetHostEntry(host);
					SmtpServer[] aServers = new SmtpServer[1];
					aServers[0] = new SmtpServer(host);
					return aServers;
				}
				throw new Win32Exception(ret);
			}

			bool is64 = (8 == Marshal.SizeOf(IntPtr.Zero));
			ArrayList smtpServerList = new ArrayList();
			IntPtr pMsg = pQueryResultsSet;

			while (pMsg != IntPtr.Zero)
			{
				if (is64)
				{
					DnsRecordHeader64 rr = (DnsRecordHeader64)Marshal.PtrToStructure(pMsg, typeof(DnsRecordHeader64));
					if (rr.Type == (short)DnsRecordType.Mx)
					{
						DnsRecord64 rd =
							(DnsRecord64)Marshal.PtrToStructure(pMsg, typeof(DnsRecord64));
						string name = Marshal.PtrToStringAuto(rd.NameExchange);
						SmtpServer oMx = new SmtpServer(name);
						oMx.MXPreference = rd.Preference;
						smtpServerList.Add(oMx);
					}
					pMsg = rr.Next;
				}
				else
				{
					DnsRecordHeader32 rr = (DnsRecordHeader32)Marshal.PtrToStructure(pMsg, typeof(DnsRecordHeader32));
					if (rr.Type == (short)DnsRecordType.Mx)
					{
						DnsRecord32 rd =
							(DnsRecord32)Marshal.PtrToStructure(pMsg, typeof(DnsRecord32));
						string name = Marshal.PtrToStringAuto(rd.NameExchange);
						SmtpServer oMx = new SmtpServer(name);
						oMx.MXPreference = rd.Preference;
						smtpServerList.Add(oMx);
					}
					pMsg = rr.Next;
				}
			}

            // Released before the copy and sort, which only touch the managed SmtpServer objects
            // built during the walk.
            DnsRecordListFree(pQueryResultsSet, 1);
			
			SmtpServer[] aResult = new SmtpServer[smtpServerList.Count];
			// sort the servers by preference [MX lowest, MX@Preference =1 for example]
			for (int i = 0; i < smtpServerList.Count; i++)
			{
				aResult[i] = smtpServerList[i] as SmtpServer;
			}
			smtpServerList.Clear();
			bool bChange = false;
			do
			{
				bChange = false;
				// bubble sort like there is virtually no data.
				for (int x = 0; x < aResult.Length - 1; x++)
				{
					SmtpServer a = aResult[x];
					SmtpServer b = aResult[x + 1];
					if (a.MXPreference > b.MXPreference)
					{
						aResult[x] = b;
						aResult[x + 1] = a;
						bChange = true;
					}
				}
			} while (bChange);
			return aResult;
		}
	}
}
