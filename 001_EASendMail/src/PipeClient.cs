/*
 * Talks to a local delivery service over a Windows named pipe, using Win32 calls through P/Invoke.
 * Connect opens the pipe in message read mode and must be called first, since every other member
 * uses the pipe handle it stores; Close releases that handle. Outgoing packets start with a
 * 16-byte block of four big-endian ints: signature, kind, size (raw length plus 4), and raw
 * length. The body follows in one or more WriteBytes calls. ReadPacket reads the 12-byte
 * signature/kind/size part, then the size bytes that follow, and skips their leading 4-byte
 * raw-length field. WriteBytes and ReadBytes loop until the whole span has passed through the
 * pipe.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.Net;
using System.ComponentModel;

namespace EASendMail
{
    internal sealed class PipeClient
    {
        //
        // 总结:
        //     Named pipe of the mail delivery service.
        private static string PipeName = "\\\\.\\pipe\\{60D44363-67D1-48ba-96A2-600D04F4F228}";
        /// <summary>
        /// Holds the open pipe handle. It starts at -1, the Win32 invalid-handle value, is set by
        /// Connect, and is reset to -1 by Close, so Close can tell whether there is anything to
        /// release.
        /// </summary>
        private IntPtr pipeHandle = new System.IntPtr(-1);
        private static System.IntPtr InvalidHandle = new System.IntPtr(-1);
        /// <summary>
        /// These are the standard Win32 values OPEN_EXISTING, GENERIC_READ, GENERIC_WRITE,
        /// ERROR_PIPE_BUSY, PIPE_READMODE_MESSAGE and PIPE_WAIT, passed to CreateFileA,
        /// SetNamedPipeHandleState and the busy check in Connect.
        /// </summary>
        private static uint OpenExisting = 3U;
        private static uint GenericRead = 0x80000000;
        private static uint GenericWrite = 0x40000000;
        private static uint ErrorPipeBusy = 231;
        private static uint PipeReadModeMessage = 2U;
        private static uint PipeWait = 0U;
        //
        // 总结:
        //     Size of the pipe packet header
        private static int HeaderSize = 12;

        //
        // 总结:
        //     Packet signature
        public static int ProtocolSignature = 61185;

        /// <summary>
        /// SetLastError is true on every import, so the Win32 error code from a failed call is kept
        /// for the Win32Exception built after it.
        /// </summary>
        [DllImport("Kernel32.dll", EntryPoint = "CreateFileA", CharSet = CharSet.Ansi, SetLastError = true)]
        private static extern IntPtr CreateFileA(
            string filename,
            uint desiredAccess,
            uint shareMode,
            IntPtr securityAttributes,
            uint creationDisposition,
            uint flagsAndAttributes,
            IntPtr templateFile);

        [DllImport("Kernel32.dll", EntryPoint = "ReadFile", CharSet = CharSet.Ansi, SetLastError = true)]
        private static extern bool ReadFile(
            IntPtr file,
            IntPtr buffer,
            uint numBytesToRead,
            ref uint numberOfBytesRead,
            IntPtr overlapped);

        [DllImport("Kernel32.dll", EntryPoint = "WriteFile", CharSet = CharSet.Ansi, SetLastError = true)]
        private static extern bool WriteFile(
            IntPtr file,
            IntPtr buffer,
            uint numberOfBytesToWrite,
            ref uint numberOfBytesWritten,
            IntPtr overlapped);

        [DllImport("Kernel32.dll", EntryPoint = "CloseHandle", CharSet = CharSet.Ansi, SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        [DllImport("Kernel32.dll", EntryPoint = "WaitNamedPipeA", CharSet = CharSet.Ansi, SetLastError = true)]
        private static extern bool WaitNamedPipeA(string name, uint timeout);

        [DllImport("Kernel32.dll", EntryPoint = "SetNamedPipeHandleState", CharSet = CharSet.Ansi, SetLastError = true)]
        private static extern bool SetNamedPipeHandleState(
            IntPtr hNamedPipe,
            ref uint lpMode,
            IntPtr lpMaxCollectionCount,
            IntPtr lpCollectDataTimeout);

        // 总结:
        //     Create a named pipe client to connect named pipe server,
        //     and set the pipe state to message
        public void Connect()
        {
            uint mode;

            // Repeats until a handle is obtained. A busy pipe is the only failure that leads to
            // another attempt; every other failure throws.
            while (true)
            {
                // Opens only an existing pipe instance, with read and write access and share mode
                // 0, so the server must already be listening.
                this.pipeHandle = CreateFileA(PipeClient.PipeName, (PipeClient.GenericRead | PipeClient.GenericWrite), 0U,
                IntPtr.Zero, PipeClient.OpenExisting, 0U, IntPtr.Zero);

                if (this.pipeHandle != PipeClient.InvalidHandle)
                {
                    // Switches the handle to message read mode with blocking waits, so each
                    // ReadFile returns data from one server message.
                    mode = PipeClient.PipeReadModeMessage | PipeClient.PipeWait;
                    SetNamedPipeHandleState(this.pipeHandle, ref mode, IntPtr.Zero, IntPtr.Zero);
                    return;
                }

                int err = CryptoInterop.GetLastError();
                // Any error other than ERROR_PIPE_BUSY, such as the pipe not existing, ends
                // Connect with a Win32Exception carrying that code.
                if (err != PipeClient.ErrorPipeBusy)
                {
                    throw new Win32Exception(err);
                }

                // Waits up to 10000 ms for a free pipe instance, then loops back to CreateFileA.
                // If no instance frees up in time, the wait's error is thrown.
                if (!WaitNamedPipeA(PipeClient.PipeName, 10000))
                {
                    err = CryptoInterop.GetLastError();
                    throw new Win32Exception(err);
                }
            }
        }

        // 总结:
        //     Receive a message from named pipe server.
        //
        // 返回结果:
        //     Message object
        public PipePacket ReadPacket()
        {
            // Reads two parts in sequence. The first is a 12-byte header of three big-endian ints
            // at offsets 0, 4 and 8. The second is a body of Header.Size bytes, whose first 4
            // bytes are the raw-length field that the send methods write at offset 12.
            PipePacket msg = new PipePacket();
            byte[] headerBuffer = new byte[PipeClient.HeaderSize];
            // Get message header
            this.ReadBytes(headerBuffer, 0, PipeClient.HeaderSize);

            // copy the header struct
            IntPtr headerptr = Marshal.AllocHGlobal(PipeClient.HeaderSize);
            // Copies the bytes into unmanaged memory so that Marshal.ReadInt32 can pick out the
            // ints at each offset; the memory is freed once the three values are read.
            System.Runtime.InteropServices.Marshal.Copy(headerBuffer, 0, headerptr, PipeClient.HeaderSize);
            int signature = System.Runtime.InteropServices.Marshal.ReadInt32(headerptr);
            int kind = System.Runtime.InteropServices.Marshal.ReadInt32(PipeClient.OffsetPointer(headerptr, 4));
            int msgsize = System.Runtime.InteropServices.Marshal.ReadInt32(PipeClient.OffsetPointer(headerptr, 8));

            // fill the message structure
            msg.Header.Signature = IPAddress.NetworkToHostOrder(signature);
            // NetworkToHostOrder turns each big-endian field into host order, mirroring the
            // HostToNetworkOrder calls used when sending.
            msg.Header.Kind = (PacketKind)IPAddress.NetworkToHostOrder(kind);
            msg.Header.Size = IPAddress.NetworkToHostOrder(msgsize);
            Marshal.FreeHGlobal(headerptr);

            // receive message data
            headerBuffer = new byte[msg.Header.Size];
            // Blocks until exactly Header.Size bytes have arrived, so the next ReadPacket starts
            // at the next packet boundary.
            this.ReadBytes(headerBuffer, 0, msg.Header.Size);
            // The leading 4-byte raw-length field is excluded. For example, a Size of 24 gives a
            // BodyLength of 20.
            msg.BodyLength = msg.Header.Size - 4;

            // Decodes from index 4, skipping the raw-length field, with the system default code
            // page, which is the same encoding WritePacket uses for Data.
            msg.Data = System.Text.Encoding.Default.GetString(headerBuffer, 4, msg.BodyLength);
            return msg;
        }

        // 总结:
        //     Create a standard email server message
        //
        // 参数:
        //   server:
        //     Server Object
        //
        // 返回结果:
        //     Email server message
        public static byte[] BuildServerHeader(SmtpServer server)
        {
            //Create SmtpServerMessage.
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            // Builds one folded header line. Each key="value"; pair after the first ends in CRLF
            // plus a tab, and only the last pair ends in a bare CRLF. For example, Port 25 becomes
            // port="25";.
            sb.Append("X-Delivery-Server:;");
            // The host pair is left out when Server is empty or only whitespace; every other pair
            // is always written, even when its value is empty.
            if (server.Server.Trim().Length > 0)
            {
                sb.Append(string.Format("host=\"{0}\";\r\n\t", server.Server));
            }
            sb.Append(string.Format("port=\"{0}\";\r\n\t", server.Port));
            sb.Append(string.Format("user=\"{0}\";\r\n\t", server.User));
            sb.Append(string.Format("password=\"{0}\";\r\n\t", server.Password));
            sb.Append(string.Format("mailfrom=\"{0}\";\r\n\t", server.MailFrom));
            sb.Append(string.Format("helodomain=\"{0}\";\r\n\t", server.HeloDomain));
            // EHLO is written as "1" or "0", not as a .NET boolean.
            if (server.EHLO == true)
                sb.Append(string.Format("ehlo=\"{0}\";\r\n\t", "1"));
            else
                sb.Append(string.Format("ehlo=\"{0}\";\r\n\t", "0"));

            // The enum fields are written as their integer values, so their numbering is part of
            // what the receiver reads.
            sb.Append(string.Format("connectType=\"{0}\";\r\n\t", (int)server.ConnectType));
            sb.Append(string.Format("authType=\"{0}\";\r\n\t", (int)server.AuthType));
            sb.Append(string.Format("socksProxyServer=\"{0}\";\r\n\t", server.SocksProxyServer));
            sb.Append(string.Format("socksProxyPort=\"{0}\";\r\n\t", server.SocksProxyPort));
            sb.Append(string.Format("socksProxyUser=\"{0}\";\r\n\t", server.SocksProxyUser));
            sb.Append(string.Format("socksProxyPassword=\"{0}\";\r\n\t", server.SocksProxyPassword));
            sb.Append(string.Format("proxyProtocol=\"{0}\";\r\n\t", (int)server.ProxyProtocol));
            sb.Append(string.Format("protocol=\"{0}\";\r\n\t", (int)server.Protocol));
            sb.Append(string.Format("alias=\"{0}\";\r\n\t", server.Alias));
            sb.Append(string.Format("drafts=\"{0}\";\r\n", server.Drafts));

            // The header is UTF-8, while several other text parts in this class use
            // Encoding.Default or the mail's charset.
            return System.Text.Encoding.UTF8.GetBytes(sb.ToString());
        }

        /// <summary>
        /// Get a new IntPtr using an offset
        /// </summary>
        /// <param name="ptr">Original IntPtr</param>
        /// <param name="offset">offset in bytes</param>
        /// <returns></returns>
        private static System.IntPtr OffsetPointer(System.IntPtr ptr, int offset)
        {
            // Chooses 32-bit or 64-bit arithmetic from the size of IntPtr. With a 4-byte pointer
            // it adds the offset through ToInt32, and otherwise through ToInt64.
            int os32;
            long os64;
            if (Marshal.SizeOf(typeof(System.IntPtr)) == Marshal.SizeOf(typeof(System.Int32)))
            {
                os32 = ptr.ToInt32() + offset;
                return new System.IntPtr(os32);
            }

            os64 = ptr.ToInt64() + offset;
            return new System.IntPtr(os64);
        }

        // 总结:
        //     Send the instance identifier to the named pipe server
        //
        // 参数:
        //   instanceid:
        public void SendInstance(string instanceid)
        {
            // Builds a single packet whose body is the text "inst: <id>" plus CRLF. The header and
            // body go into one buffer and are sent in one WriteBytes call.
            int msgSignature = IPAddress.HostToNetworkOrder(PipeClient.ProtocolSignature);
            int msgKind = IPAddress.HostToNetworkOrder((int)PacketKind.Instance);

            string instMsg = string.Format("inst: {0}\r\n", instanceid);

            byte[] sendBuffer = System.Text.Encoding.Default.GetBytes(instMsg);

            int totalsize = sendBuffer.Length;
            // Size counts the 4-byte raw-length field plus the body. For example, id "A1" gives a
            // 10-byte body, so Size is 14, raw length is 10, and the buffer is 26 bytes.
            int msgsize = IPAddress.HostToNetworkOrder(4 + totalsize);
            int rawsize = IPAddress.HostToNetworkOrder(totalsize);

            // Prepare identity message header
            IntPtr headerptr = Marshal.AllocHGlobal(16);

            System.Runtime.InteropServices.Marshal.WriteInt32(headerptr, msgSignature);
            System.Runtime.InteropServices.Marshal.WriteInt32(PipeClient.OffsetPointer(headerptr, 4), msgKind);
            System.Runtime.InteropServices.Marshal.WriteInt32(PipeClient.OffsetPointer(headerptr, 8), msgsize);
            System.Runtime.InteropServices.Marshal.WriteInt32(PipeClient.OffsetPointer(headerptr, 12), rawsize);

            byte[] headerBuffer = new byte[16 + totalsize];

            // Once the 16 header bytes are in the managed buffer, the unmanaged copy is freed, and
            // the body is placed right after it at index 16.
            System.Runtime.InteropServices.Marshal.Copy(headerptr, headerBuffer, 0, 16);
            System.Runtime.InteropServices.Marshal.FreeHGlobal(headerptr);

            // copy the data to headerBuffer
            System.Buffer.BlockCopy(sendBuffer, 0, headerBuffer, 16, totalsize);

            // Send the whold message
            this.WriteBytes(headerBuffer, 0, headerBuffer.Length);

        }

        // 总结:
        //     Send a message to the pipe server for processing
        //
        // 参数:
        //   server:
        //     Email Server
        //
        //   emldata:
        //     Email Message
        public void SendMessage(SmtpServer server, byte[] emldata)
        {
            // Sends the 16-byte header, then the optional server header, then the raw message
            // bytes, as three separate writes. emldata must not be null, because its Length is
            // read first.
            int msgSignature = IPAddress.HostToNetworkOrder(PipeClient.ProtocolSignature);
            int msgKind = IPAddress.HostToNetworkOrder((int)PacketKind.Mail);

            int totalsize = emldata.Length;
            byte[] serverHeader = null;
            // Without a server, no X-Delivery-Server block is sent, and the sizes count only
            // emldata.
            if (server != null)
            {
                serverHeader = PipeClient.BuildServerHeader(server);
            }

            if (serverHeader != null)
            {
                totalsize += serverHeader.Length;
            }

            // The size fields must cover everything written after the 16-byte header, which is why
            // the server header length is added to totalsize above.
            int msgsize = IPAddress.HostToNetworkOrder(4 + totalsize);
            int rawsize = IPAddress.HostToNetworkOrder(totalsize);

            // Prepare send message header
            IntPtr headerptr = Marshal.AllocHGlobal(16);

            System.Runtime.InteropServices.Marshal.WriteInt32(headerptr, msgSignature);
            System.Runtime.InteropServices.Marshal.WriteInt32(PipeClient.OffsetPointer(headerptr, 4), msgKind);
            System.Runtime.InteropServices.Marshal.WriteInt32(PipeClient.OffsetPointer(headerptr, 8), msgsize);
            System.Runtime.InteropServices.Marshal.WriteInt32(PipeClient.OffsetPointer(headerptr, 12), rawsize);

            byte[] headerBuffer = new byte[16];

            System.Runtime.InteropServices.Marshal.Copy(headerptr, headerBuffer, 0, 16);
            System.Runtime.InteropServices.Marshal.FreeHGlobal(headerptr);

            this.WriteBytes(headerBuffer, 0, headerBuffer.Length);

            if (serverHeader != null)
            {
                this.WriteBytes(serverHeader, 0, serverHeader.Length);
            }

            this.WriteBytes(emldata, 0, emldata.Length);
        }

        // 总结:
        //     Send mail to the pipe server for processing
        //
        // 参数:
        //   server:
        //     Email Server
        //
        //   mail:
        //     Email Content
        public void SendMail(SmtpServer server, SmtpMail mail)
        {
            string dkfile;
            // An X-DK-File header is taken out of the mail before encoding and sent ahead of the
            // content as a separate line instead.
            dkfile = mail.Headers.GetValueOfKey("X-DK-File");
            if (dkfile.Length > 0)
                mail.Headers.ReplaceHeader("X-DK-File", "");

            // SMTP is the default when no server is given; otherwise the server's protocol
            // controls how the content is encoded.
            ServerProtocol protocol = ServerProtocol.SMTP;
            if (server != null)
            {
                protocol = server.Protocol;
            }
            byte[] data = mail.GetEncodedContent(protocol);

            if (dkfile.Length > 0)
                mail.Headers.ReplaceHeader("X-DK-File", dkfile);

            int msgSignature = IPAddress.HostToNetworkOrder(PipeClient.ProtocolSignature);
            int msgKind = IPAddress.HostToNetworkOrder((int)PacketKind.Mail);

            int totalsize = data.Length;

            byte[] bDK = null;
            if (dkfile.Length > 0)
            {
                // The X-DK-File, X-Sender and X-Rcpt-To lines use the mail's own charset, while
                // X-Charset and the two notification lines use Encoding.Default.
                Encoding enc = Encoding.GetEncoding(mail.Charset);
                bDK = enc.GetBytes(string.Format("X-DK-File: {0}\r\n", dkfile));
            }

            if (bDK != null)
            {
                totalsize += bDK.Length;
            }

            byte[] serverHeader = null;

            if (server != null)
            {
                serverHeader = PipeClient.BuildServerHeader(server);
            }

            if (serverHeader != null)
            {
                totalsize += serverHeader.Length;
            }

            string senderheader = "";
            byte[] bSender = null;

            // An X-Sender line is built only when the mail has no non-blank X-Sender header. It
            // uses ReturnPath when that has an address, and otherwise From.
            if (mail.Headers.GetValueOfKey("X-Sender").Trim().Length == 0)
            {
                senderheader = "X-Sender:";
                if (mail.ReturnPath.Address.Length == 0)
                {
                    senderheader += mail.From.ToEncodedString(mail.HeaderEncoding, mail.Charset);
                }
                else
                {
                    senderheader += mail.ReturnPath.ToEncodedString(mail.HeaderEncoding, mail.Charset);
                }
                senderheader += "\r\n";
                Encoding enc = Encoding.GetEncoding(mail.Charset);
                bSender = enc.GetBytes(senderheader);
            }

            // Set Charset in the message header
            string charset = string.Format("X-Charset:{0}\r\n", mail.Charset);
            // The X-Charset, X-DeliveryNotification and X-IgnoreDSNError lines are always sent, so
            // they are added to totalsize without any condition.
            byte[] bCharset = Encoding.Default.GetBytes(charset);
            totalsize += bCharset.Length;

            string deliverynotify = string.Format("X-DeliveryNotification:{0}\r\n", (int)mail.DeliveryNotification);
            byte[] bdeliverynotify = Encoding.Default.GetBytes(deliverynotify);
            totalsize += bdeliverynotify.Length;

            // The flag is sent as 1 or 0.
            string ignoredsnerror = string.Format("X-IgnoreDSNError:{0}\r\n", (mail.IgnoreDeliveryNotificationError ? 1 : 0));
            byte[] bignoredsnerror = Encoding.Default.GetBytes(ignoredsnerror);
            totalsize += bignoredsnerror.Length;


            string rcpttoheader = "";
            byte[] bRcptto = null;
            // Like X-Sender, X-Rcpt-To is added only when the mail lacks a non-blank one, and it
            // lists every recipient in encoded form.
            if (mail.Headers.GetValueOfKey("X-Rcpt-To").Trim().Length == 0)
            {
                rcpttoheader = "X-Rcpt-To:";
                rcpttoheader += mail.Recipients.ToEncodedString(mail.HeaderEncoding, mail.Charset);
                rcpttoheader += "\r\n";
                Encoding enc = Encoding.GetEncoding(mail.Charset);
                bRcptto = enc.GetBytes(rcpttoheader);
            }

            if (bRcptto != null)
            {
                totalsize += bRcptto.Length;
            }

            if (bSender != null)
            {
                totalsize += bSender.Length;
            }

            // totalsize now covers every prefix line plus the encoded content. Size adds the
            // 4-byte raw-length field, matching how ReadPacket derives BodyLength.
            int msgsize = IPAddress.HostToNetworkOrder(4 + totalsize);
            int rawsize = IPAddress.HostToNetworkOrder(totalsize);

            // Prepare send message header
            IntPtr headerptr = Marshal.AllocHGlobal(16);

            Marshal.WriteInt32(headerptr, msgSignature);
            Marshal.WriteInt32(PipeClient.OffsetPointer(headerptr, 4), msgKind);
            Marshal.WriteInt32(PipeClient.OffsetPointer(headerptr, 8), msgsize);
            Marshal.WriteInt32(PipeClient.OffsetPointer(headerptr, 12), rawsize);

            // size covers the 16-byte header and the prefix lines but not the content, which is
            // written separately. It must add up the same parts in the same way as totalsize,
            // apart from the data.
            int size = 16;

            if (bDK != null)
            {
                size += bDK.Length;
            }

            if (serverHeader != null)
            {
                size += serverHeader.Length;
            }

            size += bCharset.Length;
            size += bdeliverynotify.Length;
            size += bignoredsnerror.Length;

            if (bSender != null)
            {
                size += bSender.Length;
            }

            if (bRcptto != null)
            {
                size += bRcptto.Length;
            }

            byte[] headerBuffer = new byte[size];

            Marshal.Copy(headerptr, headerBuffer, 0, 16);
            Marshal.FreeHGlobal(headerptr);

            // The order is fixed: X-DK-File, server header, X-Charset, X-DeliveryNotification,
            // X-IgnoreDSNError, X-Sender, X-Rcpt-To. The optional parts are skipped without
            // leaving gaps, and opos tracks the next free index.
            int opos = 16;
            if (bDK != null)
            {
                Buffer.BlockCopy(bDK, 0, headerBuffer, opos, bDK.Length);
                opos += bDK.Length;
            }

            if (serverHeader != null)
            {
                Buffer.BlockCopy(serverHeader, 0, headerBuffer, opos, serverHeader.Length);
                opos += serverHeader.Length;
            }

            Buffer.BlockCopy(bCharset, 0, headerBuffer, opos, bCharset.Length);
            opos += bCharset.Length;
            Buffer.BlockCopy(bdeliverynotify, 0, headerBuffer, opos, bdeliverynotify.Length);
            opos += bdeliverynotify.Length;
            Buffer.BlockCopy(bignoredsnerror, 0, headerBuffer, opos, bignoredsnerror.Length);
            opos += bignoredsnerror.Length;
            if (bSender != null)
            {
                Buffer.BlockCopy(bSender, 0, headerBuffer, opos, bSender.Length);
                opos += bSender.Length;
            }

            if (bRcptto != null)
            {
                Buffer.BlockCopy(bRcptto, 0, headerBuffer, opos, bRcptto.Length);
                opos += bRcptto.Length;
            }

            // Two writes go out: first the header with the prefix lines, then the encoded mail.
            this.WriteBytes(headerBuffer, 0, headerBuffer.Length);
            this.WriteBytes(data, 0, data.Length);
        }

        // 总结:
        //     Send command message to the pipe server
        //
        // 参数:
        //   msg:
        //     Command message object
        public void WritePacket(PipePacket msg)
        {
            // The signature is always overwritten with ProtocolSignature. Size and BodyLength are
            // sent as the caller set them and are not recomputed from Data, so they must match the
            // byte count of Data in Encoding.Default.
            msg.Header.Signature = PipeClient.ProtocolSignature;
            int msgSignature = IPAddress.HostToNetworkOrder(msg.Header.Signature);
            int msgKind = IPAddress.HostToNetworkOrder((int)msg.Header.Kind);
            int msgsize = IPAddress.HostToNetworkOrder(msg.Header.Size);
            int msgdatasize = IPAddress.HostToNetworkOrder(msg.BodyLength);

            IntPtr headerptr = Marshal.AllocHGlobal(16);

            System.Runtime.InteropServices.Marshal.WriteInt32(headerptr, msgSignature);
            System.Runtime.InteropServices.Marshal.WriteInt32(PipeClient.OffsetPointer(headerptr, 4), msgKind);
            System.Runtime.InteropServices.Marshal.WriteInt32(PipeClient.OffsetPointer(headerptr, 8), msgsize);
            System.Runtime.InteropServices.Marshal.WriteInt32(PipeClient.OffsetPointer(headerptr, 12), msgdatasize);

            byte[] headerBuffer = new byte[16];

            System.Runtime.InteropServices.Marshal.Copy(headerptr, headerBuffer, 0, 16);
            System.Runtime.InteropServices.Marshal.FreeHGlobal(headerptr);

            // Data is encoded with the same default code page that ReadPacket decodes with.
            byte[] data = System.Text.Encoding.Default.GetBytes(msg.Data);

            this.WriteBytes(headerBuffer, 0, headerBuffer.Length);
            this.WriteBytes(data, 0, data.Length);
        }

        // 总结:
        //     Send data to named pipe server
        //
        // 参数:
        //   buffer:
        //     Send buffer
        //
        //   offset:
        //     Offset
        //
        //   size:
        //     Data size
        public void WriteBytes(byte[] buffer, int offset, int size)
        {
            int left = size;
            int sent = left;
            uint dwWritten = 0;
            // Each WriteFile call sends at most 8194 bytes. For example, size 20000 goes out as
            // 8194, 8194 and 3612 when every write completes in full.
            int chunk = 8192 + 2;
            int total = 0;
            while (left > 0)
            {
                if (left > chunk)
                    total = chunk;
                else
                    total = left;

                IntPtr sendPtr = Marshal.AllocHGlobal(total);
                // size - left is the count already sent, so each chunk starts just after the bytes
                // written so far.
                System.Runtime.InteropServices.Marshal.Copy(buffer, offset + (size - left), sendPtr, total);

                dwWritten = 0;
                WriteFile(this.pipeHandle, sendPtr, (uint)total, ref dwWritten, IntPtr.Zero);
                Marshal.FreeHGlobal(sendPtr);

                // A write that moves zero bytes throws with the last Win32 error, which keeps the
                // loop from spinning forever.
                if (dwWritten == 0)
                {
                    throw new Win32Exception(CryptoInterop.GetLastError());
                }

                // Only the bytes actually written are subtracted, so a partial write is resent
                // from the first byte not yet written.
                left -= (int)dwWritten;
            }
        }

        // 总结:
        //     Receive data from named pipe server
        //
        // 参数:
        //   buffer:
        //     Receive buffer
        //
        //   offset:
        //     Offset
        //
        //   size:
        //     Receive size
        public void ReadBytes(byte[] buffer, int offset, int size)
        {
            int len = 0;
            do
            {
                uint dwNeedRead = 0;
                // Each pass asks for all the bytes still missing, using a fresh unmanaged buffer
                // of that size.
                uint dwRead = (uint)(size - len);

                IntPtr readPtr = Marshal.AllocHGlobal((int)dwRead);
                ReadFile(this.pipeHandle, readPtr, dwRead, ref dwNeedRead, IntPtr.Zero);
                // A read that returns zero bytes frees the buffer and throws, so a closed or
                // broken pipe ends the call instead of looping.
                if (dwNeedRead == 0)
                {
                    Marshal.FreeHGlobal(readPtr);
                    throw new Win32Exception(CryptoInterop.GetLastError());
                }

                // Appends what arrived at offset + len. The loop ends once len reaches size, so a
                // message split over several reads is put back together.
                System.Runtime.InteropServices.Marshal.Copy(readPtr, buffer, offset + len, (int)dwNeedRead);
                System.Runtime.InteropServices.Marshal.FreeHGlobal(readPtr);
                len += (int)dwNeedRead;
            } while (len < size);
	    }

        // 总结:
        //     Close named Pipe
        public void Close()
        {
            // Closing a second time does nothing, because the handle is reset to the invalid
            // value.
            if (this.pipeHandle != PipeClient.InvalidHandle)
            {
                CloseHandle(this.pipeHandle);
                this.pipeHandle = new System.IntPtr(-1);
            }
        }

        // 总结:
        //     Named pipe server header
        public struct PacketHeader
        {
            /// <summary>
            /// These fields mirror the first 12 bytes of the wire header, in host byte order after
            /// ReadPacket converts them.
            /// </summary>
            public int Signature;
            public PacketKind Kind;
            public int Size;
        }

        // 总结:
        //     Named pipe server msg struct container type and data
        public struct PipePacket
        {
            public PacketHeader Header;
            /// <summary>
            /// BodyLength is Header.Size minus the 4-byte raw-length field; Data is that body as
            /// text.
            /// </summary>
            public int BodyLength;
            public string Data;
        }

        // 总结:
        //     Message type
        public enum PacketKind
        {
            /// <summary>
            /// Each value is cast to int and sent big-endian in the header's kind field. The
            /// sending methods here set Instance or Mail themselves, and WritePacket passes on
            /// whatever kind the caller chose.
            /// </summary>
            None = 0,
            Mail = 1,
            Status = 2,
            Ping = 3,
            Reply = 4,
            Error = 5,
            Abort = 6,
            Ack = 7,
            Instance = 8,
        }
    }
}
