/*
 * Builds the canonical text that a mail signature covers, hashes it and signs it. The static
 * methods take header or body bytes, apply "simple" or "relaxed" canonicalization, and return the
 * bytes to sign; ComputeBodyHash also returns a Base64 SHA-1 or SHA-256 digest of the body. The
 * instance part wraps a certificate handle through CryptoInterop. InitializeHash gets the private
 * key and opens a hash, HashData adds bytes to it, SignHash returns the Base64 signature with its
 * bytes reversed, and Clear frees the native handles. Any mode name other than "simple" (ignoring
 * case) is treated as relaxed.
 */
using System;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.ComponentModel;

namespace EASendMail
{
    /// <summary>
    /// One instance holds the native provider and hash handles for one signing pass. The static
    /// helpers keep no state.
    /// </summary>
    internal sealed class SignatureHelper
    {
        private enum CanonicalizationMode
        {
            Simple = 0,
            Relaxed = 1
        }

        /// <summary>
        /// ComputeBodyHash picks SHA-1 when the algorithm id equals this value or is 0, and SHA-256
        /// for any other value.
        /// </summary>
        private static readonly uint CALG_SHA1 = 0x8004;
        /// <summary>
        /// These Base64 digests are returned in place of a computed hash whenever the canonical
        /// body has nothing to hash.
        /// </summary>
        private const string EMPTY_SHA1_HASH = "2jmj7l5rSw0yVb/vlWAYkK/YBwk=";
        private const string EMPTY_SHA256_HASH = "47DEQpj8HBSa+/TImW+5JCeuQeRkm5NMpJWZG3hSuFU=";

        /// <summary>
        /// Joins a folded header back into one line. Each physical line loses its trailing CR, LF,
        /// tab and space. A continuation line's leading whitespace becomes a single space. The
        /// result ends with exactly one CRLF. For example, "Subject: a\r\n\t b\r\n" becomes
        /// "Subject: a b\r\n".
        /// </summary>
        public static ByteBuffer UnfoldLines(byte[] data)
        {
            ByteBuffer result = new ByteBuffer(data.Length + 1);

            ByteCursor start = (ByteCursor)data;
            ByteCursor end = null;

            for (;
                (end = start.IndexOfAny("\r\n")) != null;
                start = end.Copy())
            {
                ByteBuffer line = new ByteBuffer();
                line.Append(start, ByteCursor.Distance(end, start));
                line.TrimEnd("\r\n\t ");
                result.Append(line);

                // A whole run of CR and LF bytes is skipped together, so blank lines between folds
                // add nothing.
                while (end.Value == '\r' || end.Value == '\n')
                {
                    end = ByteCursor.Next(end);
                }

                if (end.IsEnd)
                {
                    start = null;
                    break;
                }

                // Only the first whitespace byte emits a space; the loop below skips any more of
                // them. If the next line starts without whitespace, it is joined on with no
                // separator.
                if ((end.Value == (byte)' ') || (end.Value == (byte)'\t'))
                {
                    end = ByteCursor.Next(end);
                    result.Append(" ");
                }

                if (end.IsEnd)
                {
                    start = null;
                    break;
                }

                while ((end.Value == (byte)' ') || (end.Value == (byte)'\t'))
                {
                    end = ByteCursor.Next(end);
                }
                if (end.IsEnd)
                {
                    start = null;
                    break;
                }
            }
            // If the scan never hit a line break or stopped mid-line, start still points at text
            // that has not been copied yet.
            if (start != null)
            {
                result.Append(start);
            }

            // Trimming and then appending makes exactly one CRLF at the end, however many line
            // breaks the input ended with.
            result.TrimEnd("\r\n");
            result.Append("\r\n");
            return result;
        }

        /// <summary>
        /// Replaces each run of spaces and tabs with a single space. A run is dropped entirely when
        /// it is followed by CR, LF or the end of the data. For example, "a  \tb \r\n" becomes "a
        /// b\r\n".
        /// </summary>
        static private ByteBuffer CompressWhitespace(byte[] data)
        {
            ByteBuffer result = new ByteBuffer();

            ByteCursor array = (ByteCursor)data;

            if (array.Length == 0)
            {
                return result;
            }

            ByteCursor nearest = null;
            ByteCursor pos = array.Copy();

            for (;
                (nearest = pos.IndexOfAny(" \t")) != null;
                pos = nearest
                )
            {
                result.Append(pos, ByteCursor.Distance(nearest, pos));
                // pos is cleared inside the loop so that, if the run reaches the end and the loop
                // breaks, nothing is appended after it. The loop update resets pos to the first
                // byte after the run.
                pos = null;

                while (nearest.Value == (byte)' ' || nearest.Value == (byte)'\t')
                {
                    nearest = ByteCursor.Next(nearest);
                }

                if (nearest.IsEnd)
                {
                    break;
                }
                // for <CrLf>
                else if ((nearest.Value != '\r') && (nearest.Value != '\n'))
                {
                    result.Append(" ");
                }
            }

            if (pos != null)
            {
                result.Append(pos);
            }

            return result;
        }

        /// <summary>
        /// Removes every space and tab byte and keeps all other bytes in order, including CR and
        /// LF. For example, "a b\t c" becomes "abc".
        /// </summary>
        static private ByteBuffer RemoveWhitespace(byte[] data)
        {
            ByteBuffer result = new ByteBuffer();

            ByteCursor array = (ByteCursor)data;

            if (array.Length == 0)
            {
                return result;
            }

            ByteCursor nearest = null;
            ByteCursor pos = (ByteCursor)data;

            for (;
                (nearest = pos.IndexOfAny(" \t")) != null;
                pos = nearest.Copy()
                )
            {
                result.Append(pos, ByteCursor.Distance(nearest, pos));
                pos = null;

                while (nearest.Value == (byte)' ' || nearest.Value == (byte)'\t')
                {
                    nearest = ByteCursor.Next(nearest);
                }

                if (nearest.IsEnd)
                {
                    break;
                }
            }

            if (pos != null)
            {
                result.Append(pos);
            }

            return result;
        }

        /// <summary>
        /// Rewrites each line break as CRLF: a bare CR, a bare LF and a CRLF pair each count as one
        /// break. For example, "a\nb\rc" becomes "a\r\nb\r\nc". "\n\r" counts as two breaks.
        /// </summary>
        static private ByteBuffer NormalizeLineEndings(byte[] data)
        {
            ByteBuffer result = new ByteBuffer(data.Length + 1024);
            ByteCursor source = (ByteCursor)data;
            ByteCursor lineStart = source.Copy();

            ByteCursor pos = lineStart.Copy();
            ByteCursor end = ByteCursor.Advance(source, data.Length);
            while (pos < end)
            {
                if(pos.Value == '\r' || pos.Value == '\n')
                {
                    result.Append(lineStart, ByteCursor.Distance(pos , lineStart));
	                result.Append("\r\n");
	                lineStart = null;

	                if(pos.Value == '\r')
	                {
		                pos = ByteCursor.Next(pos);

		                if(pos.Value == '\n')
		                {
			                pos = ByteCursor.Next(pos);
                        }
	                }
                    else
                    {
    		            pos = ByteCursor.Next(pos);
                    }

                    // When the data ends right after a break, lineStart stays null so no empty
                    // tail is appended.
                    if(ByteCursor.Reached(pos , end))
                    {
                        break;
                    }
                    lineStart = pos.Copy();
                }
                else
                {
	                pos = ByteCursor.Next(pos);
                }		
            }	        

            if (lineStart != null)
            {
                result.Append(lineStart);
            }

            return result;
        }
        /// <summary>
        /// Adds one header's bytes to the list. When an earlier entry starts with the same "name:"
        /// prefix, the new line takes that entry's slot and the older entry is moved to the end.
        /// The prefix comparison uses the name as passed in.
        /// </summary>
        static void AddHeader(ref System.Collections.ArrayList list,string name, byte[] line)
        {
            int size = list.Count;
            string sKey = name;
            sKey += ":";
	        byte[] oOut = line;
	
	        for(int i=0; i<size; i++)
	        {
                ByteCursor oBuf = (ByteCursor)(list[i] as byte[]);

		        if(ByteCursor.CompareBytes(oBuf , sKey, (int)sKey.Length ) == 0)
		        {
			        list[i] = line;
			        oOut = oBuf.Buffer;
		        }
	        }

	        list.Add(oOut);
        }

        /// <summary>
        /// Returns the Base64 digest of the canonical body and sets hashedLength to the number of
        /// bytes hashed. A maxLength of -1 hashes everything, and 0 gives the empty-body digest.
        /// Relaxed mode first shrinks whitespace runs. Both modes then turn every line break into
        /// CRLF and drop trailing empty lines, so the hashed data ends with exactly one CRLF.
        /// </summary>
        static public string ComputeBodyHash(byte[] body, int maxLength, string canonicalization, uint algorithm, ref int hashedLength)
        {
            CanonicalizationMode mode = CanonicalizationMode.Relaxed;
            if (string.Compare(canonicalization, "simple", true) == 0)
            {
                mode = CanonicalizationMode.Simple;
            }

            ByteBuffer output = new ByteBuffer();
            ByteCursor source = (ByteCursor)body;
           
            string hash = "";

            source = source.TrimForHash();

            // When TrimForHash yields null or no bytes are allowed, the empty digest is returned
            // and hashedLength is 0, without running a hash.
            if (source == null || maxLength == 0)
            {
                if (algorithm == CALG_SHA1 || algorithm == 0)
                {
                    hash = EMPTY_SHA1_HASH;
                }
                else
                {
                    hash = EMPTY_SHA256_HASH;
                }
            
                hashedLength = 0;
                return hash;
            }

            output = new ByteBuffer(source.Length + 20);

            bool isSpace = false;
            ByteCursor pos = source.Copy();
            int len = source.Length;

            ByteCursor sourceEnd = ByteCursor.Advance(source.Copy(), len);
            // Each run of spaces and tabs becomes one space, or disappears when it comes before
            // CR, LF or the end of the body. For example, "a \t b  \r\n" becomes "a b\r\n".
            if (mode == CanonicalizationMode.Relaxed)
            {
                for (; pos < sourceEnd;pos = ByteCursor.Next(pos))
                {
                    if (pos.Value != ' ' && pos.Value != '\t')
                    {
                        if (isSpace)
                        {
                            isSpace = false;

                            // Output one space for linear-white-space while unfolding
                            if ((pos.Value != '\r') && (pos.Value != '\n'))
                            {
                                output.Append((byte)32);
                            }
                        }
                        output.Append(pos.Value);
                    }
                    else
                    {
                        isSpace = true;
                    }
                }

                // The extra byte at the end of the new array lies past bodyEnd, because len is the
                // real length, so the line scan never reads it.
                body = new byte[output.Length + 1];
                System.Buffer.BlockCopy(output.m_data, 0, body, 0, output.Length);
                len = output.Length;
            }
            else
            {
                body = source.ToArray();
            }

            pos = (ByteCursor)body;
            ByteCursor bodyEnd = ByteCursor.Advance(pos.Copy(), len);
            
            ByteCursor lineStart = pos.Copy();

            output.Clear();
            // Line breaks are held here and written only when a non-empty line follows. Breaks at
            // the end of the body are therefore dropped. For example, "a\n\nb\r\n\r\n" gives
            // "a\r\n\r\nb" before the final CRLF is added.
            ByteBuffer pendingLines = new ByteBuffer();
            while (pos < bodyEnd)
            {
                if(pos.Value == '\r' || pos.Value == '\n')
                {
                    if(lineStart != null && ByteCursor.Distance(pos , lineStart) > 0)
                    {
                        output.Append(lineStart, ByteCursor.Distance(pos , lineStart));
                    }
	                pendingLines.Append("\r\n");
	                lineStart = null;

	                if(pos.Value == '\r')
	                {
		                pos = ByteCursor.Next(pos);

		                // A lone CR as the last byte ends the scan before its break is written
		                // out.
		                if(ByteCursor.Reached(pos , bodyEnd))
                        {
                            break;
                        }

		                if(pos.Value == '\n')
		                {
			                pos = ByteCursor.Next(pos);
                        }
	                }
                    else
                    {
		                pos = ByteCursor.Next(pos);
                    }

                    if(ByteCursor.Reached(pos , bodyEnd))
                    {
                        break;
                    }

                    if(pos.Value != '\r' && pos.Value != '\n')
                    {
                        output.Append(pendingLines);
                        pendingLines.Clear();

                        lineStart = pos.Copy();
                    }		
                }
                else
                {
                    pos = ByteCursor.Next(pos);
                }
            }

            // Copies the last line when the body does not end in a line break.
            if (lineStart != null)
            {
                output.Append(lineStart, ByteCursor.Distance(pos , lineStart));
            }

            // A body that held only line breaks or whitespace leaves nothing here, and gets the
            // same empty digest and zero length as the early exit.
            if (output.Length == 0)
            {
                if (algorithm == CALG_SHA1 || algorithm == 0)
                {
                    hash = EMPTY_SHA1_HASH;
                }
                else
                {
                    hash = EMPTY_SHA256_HASH;
                }
            
                hashedLength = 0;
                return hash;
            }

            if (output.Length > 0)
            {
                output.Append("\r\n");
            }

            byte[] canonical = output.ToArray();

            hashedLength = canonical.Length;
            // The length is capped at maxLength. If the cut falls just after a CR whose LF comes
            // next, the LF is included so the pair is not split. For example, "ab\r\n" with
            // maxLength 3 hashes all 4 bytes.
            if (maxLength != -1)
            {
                if (maxLength > canonical.Length)
                {
                    hashedLength = canonical.Length;
                }
                else
                {
                    hashedLength = maxLength;
                }

                if (canonical[hashedLength - 1] == '\r')
                {
                    if (hashedLength < canonical.Length)
                    {
                        if (canonical[hashedLength] == '\n')
                        {
                            hashedLength = hashedLength + 1;
                        }
                    }
                }
            }
            else
            {
                hashedLength = canonical.Length;
            }
            // The digest covers only the first hashedLength bytes of the canonical body. Clear
            // then releases the hash object.
            HashAlgorithm hashAlgorithm = algorithm == CALG_SHA1 || algorithm == 0 ? new SHA1Managed() : SHA256.Create();
            hash = Convert.ToBase64String(hashAlgorithm.ComputeHash(canonical, 0, hashedLength));
            hashAlgorithm.Clear();
            return hash;
        }

        /// <summary>
        /// Returns the canonical body bytes instead of a digest, with the same line handling as
        /// ComputeBodyHash. In relaxed mode, however, every space and tab is removed rather than
        /// shrunk to one. A non-empty result ends with exactly one CRLF, and an empty one has no
        /// CRLF.
        /// </summary>
        public static ByteBuffer CanonicalizeBody(byte[] body, string canonicalization)
        {
            CanonicalizationMode mode = CanonicalizationMode.Relaxed;
            if (string.Compare(canonicalization, "simple", true) == 0)
            {
                mode = CanonicalizationMode.Simple;
            }

            ByteBuffer output = new ByteBuffer();
            ByteCursor array = (ByteCursor)body;
            // A null from TrimForBody yields an empty buffer, with no trailing CRLF.
            array = array.TrimForBody();
            if (array == null)
            {
                return output;
            }

            output = new ByteBuffer(array.Length + 20);

            ByteCursor pos = array.Copy();
            int len = array.Length;

            if (mode == CanonicalizationMode.Relaxed)
            {
                for (; pos.HasMore; pos = ByteCursor.Next(pos))
                {
                    if (pos.Value != ' ' && pos.Value != '\t')
                    {
                        output.Append(pos.Value);
                    }
                }

                body = new byte[output.Length + 1];
                System.Buffer.BlockCopy(output.m_data, 0, body, 0, output.Length);
                len = output.Length;
            }
            else
            {
                body = array.ToArray();
            }

            pos = (ByteCursor)body;
            ByteCursor bodyEnd = ByteCursor.Advance(pos.Copy(), len);

            ByteCursor lineStart = pos.Copy();

            output.Clear();
            ByteBuffer pendingLines = new ByteBuffer();

            // The flag is set once some text follows a line break or the output is non-empty. It
            // controls whether one final CRLF is added.
            bool appendLineBreak = false;
            while (pos < bodyEnd)
            {
                if(pos.Value == '\r' || pos.Value == '\n')
                {
                    if(lineStart != null && ByteCursor.Distance(pos , lineStart) > 0)
                    {
                        output.Append(lineStart, ByteCursor.Distance(pos , lineStart));
                    }
	                pendingLines.Append("\r\n");
	                lineStart = null;

	                if(pos.Value == '\r')
	                {
		                pos = ByteCursor.Next(pos);

		                if(ByteCursor.Reached(pos , bodyEnd))
                        {
                            break;
                        }

		                if(pos.Value == '\n')
		                {
			                pos = ByteCursor.Next(pos);
                        }
	                }
                    else
                    {
		                pos = ByteCursor.Next(pos);
                    }

                    if(ByteCursor.Reached(pos , bodyEnd))
                    {
                        break;
                    }

                    if(pos.Value != '\r' && pos.Value != '\n')
                    {
                        appendLineBreak = true;
                        output.Append(pendingLines);
                        pendingLines.Clear();

                        lineStart = pos.Copy();
                    }		
                }
                else
                {
                    pos = ByteCursor.Next(pos);
                }
            }

            if (lineStart != null)
            {
                output.Append(lineStart,  ByteCursor.Distance(pos , lineStart));
            }

            if (output.Length > 0)
            {
                appendLineBreak = true;
            }
            
            if (appendLineBreak)
            {
                output.Append("\r\n");
            }

            return output;
        }

        /// <summary>
        /// Walks the header block in order and keeps the fields whose names appear in headerNames,
        /// ignoring case. Each kept field also adds its listed name and a colon to signedHeaders,
        /// for example "from:to:". Simple mode copies the raw bytes. Relaxed mode lowercases the
        /// name, unfolds the value, drops whitespace after the colon and shrinks inner whitespace.
        /// The result ends with a single CRLF.
        /// </summary>
        public static ByteBuffer ExtractHeaders(ByteCursor header, string canonicalization, string[] headerNames,
            ref string signedHeaders)
        {	
	        ByteBuffer result = new ByteBuffer(2048);

	        CanonicalizationMode mode = CanonicalizationMode.Relaxed;
	
	        if(String.Compare(canonicalization,"simple",true) == 0)
	        {
		        mode = CanonicalizationMode.Simple;
	        }

	        System.Collections.ArrayList list = new System.Collections.ArrayList(); 	
	
	        string name;
	        string value;
	        int index;
	        int i;
	        int len;

	        ByteCursor cursor = header;

	        name = "";
	        value = "";
	        len = 0;

	        // ReadHeaderByIndex reads the field at the cursor into name and value and sets len to
	        // its byte length. The cursor then moves forward by len, one field per pass.
	        while(MimeUtils.ReadHeaderByIndex(cursor.Copy(),ref name, ref value, 0 , ref len))
	        {
		        for(index = headerNames.Length, i = 0; i <index; i++)
		        {
			        string name1 = headerNames[i].ToLower();
			        // A field that matches several entries in headerNames is added and listed once
			        // per match.
			        if(String.Compare(headerNames[i],name,true) == 0)
			        {
				        signedHeaders = signedHeaders + headerNames[i];
				        signedHeaders = signedHeaders + ":";
				        byte[] aBuf1 = new byte[len];

				        // len bytes are copied from the cursor's current offset, which takes the
				        // whole field, including its name, from the shared buffer.
				        System.Buffer.BlockCopy(cursor.Buffer, cursor.Offset , aBuf1, 0,  len);
		

				        if(mode == CanonicalizationMode.Simple)
				        {
                            AddHeader(ref list, name1, aBuf1);
				        }
				        else
				        {
					        ByteBuffer oTempBuf1 = UnfoldLines(aBuf1);
					        ByteBuffer oTempBuf2 = new ByteBuffer();
					        oTempBuf2.Append(name1);
					        oTempBuf2.Append(":");
                            ByteCursor valueStart = (ByteCursor)oTempBuf1.ToArray();
                            // Skipping the name's length relies on the unfolded field starting
                            // with the name exactly as ReadHeaderByIndex read it.
                            valueStart = ByteCursor.Advance(valueStart, name1.Length);
                            // skip ":" and space
                            while(valueStart.Value == ':' || valueStart.Value == ' ' || valueStart.Value == '\t')
						    {
							    valueStart = ByteCursor.Next(valueStart);
						    }
					
					        oTempBuf1 = CompressWhitespace(valueStart.ToArray());
				
					        oTempBuf2.Append(oTempBuf1);
						
					        AddHeader(ref list, name1,oTempBuf2.ToArray());
				        }
			        }
		        }	

		        cursor = ByteCursor.Advance(cursor , len);

		        // A CRLF right where the next field would start is the blank line that ends the
		        // header block, so reading stops there.
		        if(ByteCursor.CompareBytes(cursor, "\r\n", 2) == 0)
		        {
			        break;
		        }

	        }	// while

	        result.Clear();
	        int iCount = list.Count;

	        for(i=0; i<iCount;i++)
	        {			
		        byte[] aOut = list[i] as byte[];
		        result.Append(aOut);
	        }
	        list.Clear();

	        // Line endings in the joined fields are rewritten to CRLF. Trailing breaks and
	        // whitespace are cut, and one CRLF is added back.
	        result = NormalizeLineEndings(result.ToArray());
	        result.TrimEnd("\r\n \t");
            result.Append("\r\n");

	        return result;
        }

        /// <summary>
        /// Like ExtractHeaders, but the matching fields are appended straight away in header order,
        /// with no reordering of repeats. In relaxed mode each field is unfolded and then has every
        /// space and tab removed; its name keeps the original case. signedHeaders grows with each
        /// listed name and a colon.
        /// </summary>
        public static ByteBuffer ExtractHeaderValues(ByteCursor header, string canonicalization, string[] headerNames,
            ref string signedHeaders)
        {
            ByteBuffer result = new ByteBuffer(2048);

            CanonicalizationMode mode = CanonicalizationMode.Relaxed;

            if (String.Compare(canonicalization, "simple", true) == 0)
            {
                mode = CanonicalizationMode.Simple;
            }

            string name = "";
            string value = "";
            int len = 0;

            ByteCursor cursor = header;

            while(MimeUtils.ReadHeaderByIndex(cursor.Copy(),ref name, ref value, 0 , ref len))
	        {
		        for(int i=0, iCount = headerNames.Length; i <iCount; i++)
		        {
			        if(String.Compare(headerNames[i],name,true) == 0)
			        {
				        signedHeaders = signedHeaders + headerNames[i];
				        signedHeaders = signedHeaders + ":";
				        byte[] aBuf1 = new byte[len];
                    
				        System.Buffer.BlockCopy(cursor.Buffer, cursor.Offset , aBuf1, 0,  len);
		
				        if(mode == CanonicalizationMode.Simple)
				        {
					        // Simple mode appends the field's raw bytes, including its original
					        // line ending.
					        result.Append(aBuf1);
				        }
				        else
				        {
					        ByteBuffer oTempBuf1 = UnfoldLines(aBuf1);
					        oTempBuf1 = RemoveWhitespace(oTempBuf1.ToArray());
				
					        result.Append(oTempBuf1);
				        }
			        }
		        }

                cursor = ByteCursor.Advance(cursor, len);

		        if(ByteCursor.CompareBytes(cursor, "\r\n", 2) == 0)
		        {
			        break;
		        }
	        }	// while

	        // The result is normalized to CRLF. All trailing whitespace and breaks are cut, so the
	        // block ends with exactly one CRLF.
	        result = NormalizeLineEndings(result.ToArray());

            result.TrimEnd("\r\n\t ");

	        result.Append("\r\n");

	        return result;
        }

        ////////////
        #region Signing
        IntPtr m_hCert = IntPtr.Zero;
        /// <summary>
        /// Provider and hash handles are set by InitializeHash and released by Clear. The
        /// certificate handle belongs to the caller and is never freed here.
        /// </summary>
        IntPtr m_hProv = IntPtr.Zero;
        IntPtr m_hHash = IntPtr.Zero;
        private static readonly uint AT_SIGNATURE = 0x00000002;
        /// <summary>
        /// CryptAcquireCertificatePrivateKey overwrites this with the key's spec, and SignHash
        /// passes it back.
        /// </summary>
        uint m_dwKeySpec = AT_SIGNATURE;

        internal SignatureHelper(IntPtr hCert)
        {
            m_hCert = hCert;
        }

        /// <summary>
        /// Each handle is set to zero after release, so Clear can be called again safely, and a
        /// later InitializeHash starts fresh.
        /// </summary>
        public void Clear()
        {
            if (m_hHash != IntPtr.Zero)
            {
                CryptoInterop.CryptDestroyHash(m_hHash);
                m_hHash = IntPtr.Zero;
            }

            if (m_hProv != IntPtr.Zero)
            {
                CryptoInterop.CryptReleaseContext(m_hProv, 0);
                m_hProv = IntPtr.Zero;
            }
        }

        /// <summary>
        /// InitializeHash must run before HashData and SignHash. It releases any earlier provider,
        /// gets the certificate's private key context and creates a hash with the given algorithm
        /// id. Any failure throws Win32Exception with the system error code.
        /// </summary>
        public void InitializeHash(uint algorithm)
        {
            if (m_hProv != IntPtr.Zero)
            {
                CryptoInterop.CryptReleaseContext(m_hProv, 0);
                m_hProv = IntPtr.Zero;
            }

            if (!CryptoInterop.CryptAcquireCertificatePrivateKey(
                m_hCert,
                0,
                IntPtr.Zero,
                ref m_hProv,
                ref m_dwKeySpec,
                IntPtr.Zero))
            {
                int errCode = CryptoInterop.GetLastError();
                throw new Win32Exception(errCode);
            }

            if (m_hHash != IntPtr.Zero)
            {
                CryptoInterop.CryptDestroyHash(m_hHash);
                m_hHash = IntPtr.Zero;
            }

            if (!CryptoInterop.CryptCreateHash(
                m_hProv,
                algorithm,
                IntPtr.Zero,
                0,
                ref m_hHash))
            {
                int errCode = CryptoInterop.GetLastError();
                throw new Win32Exception(errCode);
            }
        }

        public void HashData(byte[] buffer, int offset, int len)
        {
            if (len == 0)
                return;

            // allocate unmanaged memory
            IntPtr pUnManagedBuffer = Marshal.AllocHGlobal(len + 1);
            // The managed bytes are copied to unmanaged memory because CryptHashData takes a raw
            // pointer. The block is freed on both the failure path and the success path.
            Marshal.Copy(buffer, offset, pUnManagedBuffer, len);

            if (!CryptoInterop.CryptHashData(m_hHash,
                            pUnManagedBuffer,
                            (uint)len,
                            0))
            {
                int errCode = CryptoInterop.GetLastError();
                Marshal.FreeHGlobal(pUnManagedBuffer);
                pUnManagedBuffer = IntPtr.Zero;
                throw new Win32Exception(errCode);
            }

            Marshal.FreeHGlobal(pUnManagedBuffer);
            pUnManagedBuffer = IntPtr.Zero;
        }

        /// <summary>
        /// Signs the hash built by HashData and returns the signature as Base64. CryptSignHash is
        /// called twice: first with a null buffer to get the length, then to fill a buffer of that
        /// size.
        /// </summary>
        public string SignHash()
        {
            uint signatureLen = 0;
            // get sign data length
            if (!CryptoInterop.CryptSignHash(
                m_hHash,
                m_dwKeySpec,
                IntPtr.Zero,
                0,
                IntPtr.Zero,
                ref signatureLen))
            {
                int errCode = CryptoInterop.GetLastError();
                throw new Win32Exception(errCode);
            }

            // allocate unmanaged memory
            IntPtr pUnManagedBuffer = Marshal.AllocHGlobal((int)signatureLen + 1);

            if (!CryptoInterop.CryptSignHash(
                m_hHash,
                m_dwKeySpec,
                IntPtr.Zero,
                0,
                pUnManagedBuffer,
                ref signatureLen))
            {
                int errCode = CryptoInterop.GetLastError();
                Marshal.FreeHGlobal(pUnManagedBuffer);
                pUnManagedBuffer = IntPtr.Zero;
                throw new Win32Exception(errCode);
            }

            byte[] buffer1 = new byte[signatureLen];
            Marshal.Copy(pUnManagedBuffer, buffer1, 0, (int)signatureLen);
            Marshal.FreeHGlobal(pUnManagedBuffer);
            pUnManagedBuffer = IntPtr.Zero;

            // sign data memory is little endian, should convert it to big endian order
            byte[] buffer2 = new byte[signatureLen];
            // The signature bytes are written in reverse order. For example, the bytes 01 02 03
            // are encoded as 03 02 01.
            for (int m = 0; m < signatureLen; m++)
            {
                buffer2[m] = buffer1[signatureLen - 1 - m];
            }

            return Convert.ToBase64String(buffer2);
        }
        #endregion
    }

}
