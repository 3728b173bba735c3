/*
 * Adds a client-side TLS layer, driven through SSPI, on top of ProxySocket. When SecureProtocol is
 * anything but Disabled, Connect runs StartTLS. OpenCredentials loads the named certificate from a
 * store and acquires a credentials handle, SendClientHello creates the security context and sends
 * the first token, and GetServerResponse trades tokens with the server until the handshake
 * completes. After that, Send encrypts with EncryptMessage and Receive decrypts with
 * DecryptMessage; between calls, undecrypted ciphertext is kept in m_Extra and undelivered
 * plaintext in m_ReceiveLeftover. The Begin/End methods run the synchronous calls through delegate
 * BeginInvoke, and with Disabled every call goes straight to the base socket.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Remoting.Messaging;

namespace Weldatia.Net.Sockets
{
    // The delegates' BeginInvoke hands back the remoting AsyncResult, not Weldatia.Net's.
    using AsyncResult = System.Runtime.Remoting.Messaging.AsyncResult;

    public class SecureSocket : ProxySocket
    {
        /// <summary>
        /// Used only by BeginConnect and EndConnect; EndConnect recovers the delegate from the
        /// remoting AsyncResult to complete the call.
        /// </summary>
        internal delegate void ConnectDelegate(EndPoint EndPoint);
        public delegate int ReceiveDelegate(byte[] Buffer, int Offset, int Size, SocketFlags flags);
        public delegate int SendDelegate(byte[] buffer, int index, int size, SocketFlags flags);

        // Copied directly from NT_SSPI
        public enum CertificateStoreFlags : int
        {
            CurrentUser = 0x00010000,
            LocalMachine = 0x00020000,
            CurrentService = 0x00040000,
            Services = 0x00050000,
            Users = 0x00060000,
            CurrentUserGroupPolicy = 0x00070000,
            LocalMachineGroupPolicy = 0x00080000,
            LocalMachineEnterprise = 0x00090000
        }

        // Copied directly from NT_SSPI
        // Identifies the encoding types that accompany a certificate BLOB when the BLOB is a returned as a data structure.
        public enum CertificateEncodingTypes : int
        {
            X509AsnEncoding = 1,
            // Certificates and CRLs
            X509NdrEncoding = 2,
            // Not defined.
            Pkcs7AsnEncoding = 65536,
            // Certificate Trust Lists
            Pkcs7NdrEncoding = 131072,
            // Not defined.
            CryptAsnEncodng = 1,
            // Low Level Message Signature
            CryptNdrEncoding = 2  // Not Defined
        }

        // ANY: All protocol manipulation requests for any protocol behavior.
        // SSL2: An implementation of the Secure Sockets Layer
        // Version 2 protocol. The SSL2 protocol encompasses server and client authentication, message integrity, and Browser Reference (BR) asymmetric key exchange. SSL 2.0 uses the RSA BSAFE cryptographic protocols. This protocol requires an SSL 2.0 server certificate on the server; it is optional for the client. 
        // SSL3: An implementation of the Secure Sockets Layer Version 3 protocol. The SSL3 protocol encompasses server and client authentication, message integrity, and RSA asymmetric key exchange. SSL 3.0 uses the Microsoft CryptoAPI cryptographic protocols. This protocol requires an SSL 3.0 server certificate on the server; it is optional for the client.
        // TLS1: An implementation of the Transport Layer Security Version 1 protocol. The TLS protocol comprises server and client authentication, message integrity, and RSA asymmetric key exchange; TLS is an Internet Standard protocol, as described in RFC 2246, "The TLS Protocol 1.0". TLS 1.0 uses the Microsoft CryptoAPI cryptographic protocols. A TLS version 1.0 server certificate is required on the server; it is optional for the client. 
        public enum SecureProtocols : int
        {
            SSL2_CLIENT = 0x00000008,
            /// <summary>
            /// Combines the SSL3 and TLS1 client bits: 0x20 | 0x80 = 0xA0.
            /// </summary>
            SSL3TLS1_CLIENTS = SSL3_CLIENT | TLS1_CLIENT,
            SSL3_CLIENT = 0x00000020,
            TLS1_CLIENT = 0x00000080,
            ANY = 0x00000000,
            UNI_CLIENT = unchecked((int)0x80000000),
            /// <summary>
            /// Acts as the off switch: with this value Connect skips the handshake, and Send and
            /// Receive pass data through unencrypted.
            /// </summary>
            Disabled = 0x7FFFFFFF
        }

        /// <summary>
        /// Attribute number passed to QueryContextAttributes to obtain the header, trailer and
        /// maximum message sizes.
        /// </summary>
        private const int SECPKG_ATTR_STREAM_SIZES = 4;
        private const int SECPKG_ATTR_ISSUER_LIST_EX = 89;
        private IntPtr m_CertContext;
        private Credentials m_Credentials;
        private CertificateStoreFlags m_CertificateStoreFlags = CertificateStoreFlags.CurrentUser;
        private CertStore m_CertStore;
        /// <summary>
        /// Native handles passed by reference to the SSPI calls. SendClientHello sets
        /// m_SecurityContext, and every later handshake, encrypt and decrypt call uses it.
        /// </summary>
        long m_CredentialsHandle;
        long m_SecurityContext;
        /// <summary>
        /// m_ReceiveLeftover holds decrypted bytes that did not fit the caller's buffer. m_Extra
        /// holds received ciphertext not yet decrypted, either an unfinished record or bytes that
        /// followed a complete one.
        /// </summary>
        byte[] m_ReceiveLeftover;
        byte[] m_Extra;
        string m_CertificateName;
        private bool m_SecureConnection = false;
        /// <summary>
        /// Defaults are the "MY" store of the current user and no secure protocol, so TLS stays off
        /// until SecureProtocol is set.
        /// </summary>
        private string m_StoreName = "MY";
        private SecureProtocols m_SecureProtocol = SecureProtocols.Disabled;

        public SecureSocket()
            : base() { }
        public SecureSocket(AddressFamily af, SocketType type, ProtocolType pr)
            : base(af, type, pr) { }
        public override int Available
        {
            // Counts the decrypted bytes waiting in m_ReceiveLeftover along with the bytes the
            // base socket reports.
            get { return base.Available + (m_ReceiveLeftover == null ? 0 : m_ReceiveLeftover.Length); }
        }

        public new SecureSocket Accept()
        {
            // The accepted socket is a new SecureSocket whose SecureProtocol is still the default
            // Disabled, so it carries plain data unless that is changed.
            SecureSocket s = new SecureSocket();
            base.Accept(s);
            return s;
        }

        internal void Accept(SecureSocket newsocket)
        {
            base.Accept(newsocket);
        }

        public new SecureSocket EndAccept(IAsyncResult ar)
        {
            SecureSocket s = new SecureSocket();
            base.EndAccept(ar, s);
            return s;
        }

        internal void EndAccept(IAsyncResult ar, SecureSocket newsocket)
        {
            base.EndAccept(ar, newsocket);
        }

        public override IAsyncResult BeginConnect(EndPoint remoteEP, AsyncCallback callback, object state)
        {
            ConnectDelegate caller = new ConnectDelegate(this.Connect);
            // The delegate runs Connect, including the TLS handshake when enabled, on a
            // thread-pool thread.
            return caller.BeginInvoke(remoteEP, callback, state);
        }
        public override void EndConnect(IAsyncResult ar)
        {
            // The cast succeeds only for an IAsyncResult returned by BeginConnect; EndInvoke
            // rethrows any exception Connect raised.
            AsyncResult result = (AsyncResult)ar;
            ConnectDelegate caller = (ConnectDelegate)result.AsyncDelegate;
            caller.EndInvoke(ar);
        }

        public override void Connect(EndPoint EndPoint)
        {
            base.Connect(EndPoint);
            if (m_SecureProtocol != SecureProtocols.Disabled)
            {
                // The handshake runs automatically only when SecureProtocol was set before
                // connecting; otherwise StartTLS can be called later on the connected socket.
                StartTLS();
            }
        }

        public void StartTLS()
        {
            FireDebug("StartTLS()", DebugModes.Verbose);
            // Cleared first so that SecureConnection stays false if any step below throws.
            m_SecureConnection = false;
            if (m_SecureProtocol == SecureProtocols.Disabled)
                throw new Exception("No secure protocol is enabled");

            if (!this.IsConnected)
                throw (new Exception("Cannot start TLS, not connected"));

            // The order matters: the credentials handle must exist before the first
            // InitializeSecurityContextW call, and the context that call returns must be in
            // m_SecurityContext before GetServerResponse continues it.
            OpenCredentials();
            m_SecurityContext = SendClientHello(m_socket.RemoteEndPoint);
            GetServerResponse();

            m_SecureConnection = true;
        }

        public override IAsyncResult BeginReceive(byte[] buffer, int offset, int size, SocketFlags flags, AsyncCallback callback, object state)
        {
            ReceiveDelegate caller = new ReceiveDelegate(Receive);
            return caller.BeginInvoke(buffer, offset, size, flags, callback, state);
        }
        public override int EndReceive(IAsyncResult ar)
        {
            AsyncResult result = (AsyncResult)ar;
            ReceiveDelegate caller = (ReceiveDelegate)result.AsyncDelegate;
            return caller.EndInvoke(ar);
        }

        public override int Receive(byte[] buffer)
        {
            return Receive(buffer, 0, buffer.Length, System.Net.Sockets.SocketFlags.None);
        }
        public override int Receive(byte[] buffer, SocketFlags socketFlags)
        {
            return Receive(buffer, 0, buffer.Length, socketFlags);
        }
        public override int Receive(byte[] buffer, int size, SocketFlags socketFlags)
        {
            return Receive(buffer, 0, size, socketFlags);
        }

        public override int Receive(byte[] Buffer, int Offset, int Size, SocketFlags flags)
        {
            if (m_SecureProtocol != SecureProtocols.Disabled)
            {
                int RecvByteCount;
                byte[] result;

                // Plaintext left over from an earlier call is served first, without reading the
                // socket. With 10 bytes kept and Size 4, four bytes are returned and the remaining
                // six move into a new array.
                if (m_ReceiveLeftover != null)
                {
                    if (m_ReceiveLeftover.Length <= Size)
                    {
                        RecvByteCount = m_ReceiveLeftover.Length;
                        Array.Copy(m_ReceiveLeftover, 0, Buffer, Offset, RecvByteCount);
                        m_ReceiveLeftover = null;

                    }
                    else
                    {
                        RecvByteCount = Size;
                        Array.Copy(m_ReceiveLeftover, 0, Buffer, Offset, RecvByteCount);
                        result = new byte[m_ReceiveLeftover.Length - RecvByteCount];
                        Array.Copy(m_ReceiveLeftover, RecvByteCount, result, 0, result.Length);
                        m_ReceiveLeftover = result;
                    }
                    return RecvByteCount;
                }

                int retval = 0;
                // Each socket read takes at most Size ciphertext bytes, so a record larger than
                // Size needs several rounds, which m_Extra collects.
                byte[] InBuffer = new byte[Size];

                byte[] dummy = null;

                int cnt = 0;
                // Loops until a decryption yields plaintext; SEC_E_INCOMPLETE_MESSAGE means more
                // bytes are needed, so another read follows.
                while (dummy == null || dummy.Length == 0)
                {
                    // Bytes kept from an earlier decryption may already hold a full record, so
                    // they are tried before any read. The retval == 0 guard stops retrying them
                    // alone after an incomplete result; the next read is then appended to them
                    // inside SecureDataReceived.
                    if (m_Extra != null && m_Extra.Length > 1 && retval == 0)
                    {
                        retval = SecureDataReceived(null, 0, 0, ref dummy);
                        if (retval != 0 && retval != NT_SSPI.SEC_E_INCOMPLETE_MESSAGE)
                        {
                            throw new ProtocolException("Decryption failure " + retval.ToString("x"), retval);
                        }
                    }
                    if (dummy == null || dummy.Length == 0)
                    {
                        cnt = m_socket.Receive(InBuffer);
                        // The peer has closed the connection: nothing more will come.
                        if (cnt == 0)
                            return 0;
                        retval = SecureDataReceived(InBuffer, 0, cnt, ref dummy);
                        if (retval != 0 && retval != NT_SSPI.SEC_E_INCOMPLETE_MESSAGE)
                        {
                            throw new ProtocolException("Decryption failure " + retval.ToString("x"), retval);
                        }
                    }
                    if (retval == 0)
                        if (dummy == null || dummy.Length >= Size)
                            break;
                }

                if (dummy == null)
                    return 0;

                // Plaintext beyond Size is kept for the next call: 100 decrypted bytes with Size
                // 40 return 40 and leave 60 in m_ReceiveLeftover.
                int rcvcnt = Size;
                if (dummy.Length <= rcvcnt)
                {
                    Array.Copy(dummy, 0, Buffer, Offset, dummy.Length);
                    return dummy.Length;
                }
                else
                {
                    Array.Copy(dummy, 0, Buffer, Offset, rcvcnt);
                    m_ReceiveLeftover = new byte[dummy.Length - rcvcnt]; ;
                    Array.Copy(dummy, rcvcnt, m_ReceiveLeftover, 0, dummy.Length - rcvcnt);
                    return rcvcnt;
                }
            }
            else
            {
                // With TLS off, the call and its flags go straight to the base socket.
                return base.Receive(Buffer, Offset, Size, flags);
            }
        }

        /// <summary>
        /// ReceiveFrom and SendTo always bypass the TLS layer.
        /// </summary>
        public override int ReceiveFrom(byte[] buffer, int index, int request, SocketFlags flags, ref EndPoint remoteEP)
        {
            return base.ReceiveFrom(buffer, index, request, flags, ref remoteEP);
        }

        /// <summary>
        /// Like BeginConnect, runs the synchronous Send, encrypting when enabled, on a thread-pool
        /// thread; EndSend must be given the IAsyncResult returned here.
        /// </summary>
        public override IAsyncResult BeginSend(byte[] buffer, int offset, int size, SocketFlags flags, AsyncCallback callback, object state)
        {
            SendDelegate caller = new SendDelegate(Send);
            return caller.BeginInvoke(buffer, offset, size, flags, callback, state);
        }
        public override int EndSend(IAsyncResult ar)
        {
            AsyncResult result = (AsyncResult)ar;
            SendDelegate caller = (SendDelegate)result.AsyncDelegate;
            return caller.EndInvoke(ar);

        }
        public override int Send(byte[] buffer)
        {
            return Send(buffer, 0, buffer.Length, System.Net.Sockets.SocketFlags.None);
        }
        public override int Send(byte[] buffer, SocketFlags socketFlags)
        {
            return Send(buffer, 0, buffer.Length, socketFlags);
        }
        public override int Send(byte[] buffer, int size, SocketFlags socketFlags)
        {
            return Send(buffer, 0, size, socketFlags);
        }

        public override int Send(byte[] buffer, int index, int size, SocketFlags flags)
        {
            if (m_SecureProtocol != SecureProtocols.Disabled)
            {
                return SecureSend(buffer, index, size, flags);
            }
            else
            {
                return base.Send(buffer, index, size, flags);
            }

        }

        public override int SendTo(byte[] buffer, int index, int size, SocketFlags flags, EndPoint remoteEP)
        {
            return base.SendTo(buffer, index, size, flags, remoteEP);
        }



        private void OpenCredentials()
        {
            FireDebug("Initializing Credentials", DebugModes.Verbose);
            m_CertStore = new CertStore();

            // Each step throws on failure, so a socket that gets past OpenCredentials always holds
            // a found certificate context and a non-zero credentials handle.
            if (m_CertStore.OpenStore(m_StoreName, m_CertificateStoreFlags) == false)
            {
                throw new Exception("Could not open certificate store: " + m_StoreName);
            }
            // The certificate is looked up by CertificateName in the opened store, so that name
            // must be set before this point.
            m_CertContext = m_CertStore.CertFindCertificateInStore(CertificateEncodingTypes.CryptAsnEncodng, m_CertificateName);

            if (m_CertContext == IntPtr.Zero)
            {
                throw (new Exception("Could not find certificate " + m_CertificateName + " in store"));
            }

            m_Credentials = new Credentials(m_CertContext, m_SecureProtocol);
            m_CredentialsHandle = m_Credentials.AcquireCredentialsHandle();

            if (m_CredentialsHandle == 0)
            {
                throw (new Exception("Could not acquire credentials handle"));
            }
        }


        private int SecureSend(byte[] Buffer, int Offset, int Size, SocketFlags flags)
        {
            int retval;

            NT_SSPI.SecPkgContext_StreamSizes Sizes = new NT_SSPI.SecPkgContext_StreamSizes();
            // The stream sizes give the header and trailer lengths to reserve and the largest
            // plaintext that one message may hold.
            retval = NT_SSPI.QueryContextAttributes(ref m_SecurityContext, SECPKG_ATTR_STREAM_SIZES, ref Sizes);

            // One message holds at most cbMaximumMessage bytes, so a larger buffer goes out in pieces.
            if (Size > Sizes.cbMaximumMessage)
            {
                // Each piece goes out through a recursive call: with cbMaximumMessage 16384 and
                // Size 40000, the pieces are 16384, 16384 and 7232 bytes. The caller gets back
                // Size, the plaintext length, not the number of bytes put on the wire.
                for (int sent = 0; sent < Size; sent += Sizes.cbMaximumMessage)
                    SecureSend(Buffer, Offset + sent, Math.Min(Sizes.cbMaximumMessage, Size - sent), flags);
                return Size;
            }

            // Header, data and trailer buffers, plus an empty fourth one, are laid out for
            // EncryptMessage, which encrypts the data in place and fills in the header and
            // trailer.
            SecurityBufferDescriptor Message = new SecurityBufferDescriptor(
                new SecurityBufferClass[]
                {
                    new SecurityBufferClass(Sizes.cbHeader, SecurityBufferTypes.Header),
                    new SecurityBufferClass(Buffer, Offset, Size, SecurityBufferTypes.Data),
                    new SecurityBufferClass(Sizes.cbTrailer, SecurityBufferTypes.Trailer),
                    new SecurityBufferClass(0,SecurityBufferTypes.Empty)
                });

            retval = NT_SSPI.EncryptMessage(ref m_SecurityContext, 0, ref Message, 0);

            if (retval != 0)
            {
                throw new Exception("Encryption failed, status: " + retval.ToString("x"));
            }
            SecurityBufferClass[] Data = Message.MarshallBuffers();

            // Header, encrypted data and trailer go out in that order; buffers of size zero are
            // skipped.
            foreach (SecurityBufferClass buffer in Data)
            {
                if (buffer.size > 0)
                {
                    m_socket.Send(buffer.token, 0, buffer.size, flags);
                }
            }
            NT_SSPI.FreeContextBuffer(Message.securityBufferArray);

            return Size;
        }

        /// <summary>
        /// Gets decrypted data from the received buffer.
        /// </summary>
        /// <param name="InBuffer">Recevied (Crypted) data</param>
        /// <param name="OutBuffer">Received (Decrypted) data</param>
        private int SecureDataReceived(byte[] InBuffer, int Offset, int Length, ref byte[] OutBuffer)
        {
            // OutBuffer stays null on every failure path and becomes an array, possibly empty,
            // only on success.
            OutBuffer = null;
            int retval;

            NT_SSPI.SecPkgContext_StreamSizes Sizes = new NT_SSPI.SecPkgContext_StreamSizes();
            retval = NT_SSPI.QueryContextAttributes(ref m_SecurityContext, SECPKG_ATTR_STREAM_SIZES, ref Sizes);

            SecurityBufferClass[] buffs = new SecurityBufferClass[5];
            // Ciphertext kept from the previous call is put in front of the new bytes, and m_Extra
            // is cleared; with no new bytes, the kept bytes are used alone. For example, 30 kept
            // bytes and 100 new ones give a single 130-byte input.
            if (m_Extra != null)
            {
                byte[] tmp;
                if (Length > 0)
                {
                    tmp = new byte[m_Extra.Length + Length];
                    m_Extra.CopyTo(tmp, 0);
                    Array.Copy(InBuffer, Offset, tmp, m_Extra.Length, Length);
                    InBuffer = tmp;
                }
                else
                {
                    InBuffer = m_Extra;
                }
                Length += m_Extra.Length;
                m_Extra = null;
            }

            // One data buffer holds the ciphertext, and the four empty ones are filled by
            // DecryptMessage with the decrypted pieces and any extra bytes.
            buffs[0] = new SecurityBufferClass(InBuffer, Offset, Length, SecurityBufferTypes.Data);
            buffs[1] = new SecurityBufferClass(0, SecurityBufferTypes.Empty);
            buffs[2] = new SecurityBufferClass(0, SecurityBufferTypes.Empty);
            buffs[3] = new SecurityBufferClass(0, SecurityBufferTypes.Empty);
            buffs[4] = new SecurityBufferClass(0, SecurityBufferTypes.Empty);

            SecurityBufferDescriptor Message = new SecurityBufferDescriptor(buffs);
            retval = NT_SSPI.DecryptMessage(ref m_SecurityContext, ref Message, 0, 0);

            // An unfinished record: the whole input is kept in m_Extra so that the next call can
            // append the rest.
            if (retval == NT_SSPI.SEC_E_INCOMPLETE_MESSAGE)
            {
                m_Extra = new byte[Length];
                Array.Copy(InBuffer, 0, m_Extra, 0, Length);
                return retval;
            }

            if (retval != 0)
            {
                return retval;
            }
            SecurityBufferClass[] Buffers = Message.MarshallBuffers();
            NT_SSPI.FreeContextBuffer(Message.securityBufferArray);

            int bufsize = 0;
            // The plaintext length is the sum of all Data buffers, so a zero total still yields an
            // empty array rather than null.
            foreach (SecurityBufferClass buffer in Buffers)
            {
                if (buffer.type == (int)SecurityBufferTypes.Data)
                {
                    bufsize += buffer.size;
                }
            }
            if (bufsize == 0)
            {
                Console.WriteLine("returning null because bufsize == 0");
            }
            OutBuffer = new byte[bufsize];
            {
                int offset = 0;
                m_Extra = null;
                foreach (SecurityBufferClass buffer in Buffers)
                {
                    if (buffer.size > 0)
                    {
                        if (buffer.type == (int)SecurityBufferTypes.Data)
                        {
                            buffer.token.CopyTo(OutBuffer, offset);
                            offset += buffer.size;
                        }
                        else if (buffer.type == (int)SecurityBufferTypes.Extra)
                        {
                            // Bytes after the decrypted record belong to the next record and are
                            // kept for the next call.
                            m_Extra = (byte[])buffer.token.Clone();
                        }
                    }
                }
            }
            return retval;
        }

        private long SendClientHello(EndPoint EndPoint)
        {
            FireDebug("Sending SecureClientHello", DebugModes.Verbose);
            const int SECURITY_NATIVE_DREP = 0x10;
            int RetCode;

            // The single output token starts empty. Because AllocateMemory is among the
            // requirements, SSPI allocates the token, which is why it is freed with
            // FreeContextBuffer after copying.
            SecurityBufferClass securityBuffer = new SecurityBufferClass(0, SecurityBufferTypes.Token);
            SecurityBufferDescriptor Sbd = new SecurityBufferDescriptor(securityBuffer);

            int Requirements = (int)(ContextFlags.ReplayDetect | ContextFlags.SequenceDetect | ContextFlags.Confidentiality | ContextFlags.AllocateMemory | ContextFlags.ExtendedError | ContextFlags.Stream);
            int ContextAttributes = 0;
            long SecurityContext = 0;
            long TimeStamp = 0;
            // The string form of the remote endpoint is passed as the target name.
            string Target = EndPoint.ToString();

            RetCode = NT_SSPI.InitializeSecurityContextW(
                ref m_CredentialsHandle,
                0,
                Target,
                Requirements,
                0,
                SECURITY_NATIVE_DREP,
                0,
                0,
                ref SecurityContext,
                ref Sbd,
                ref ContextAttributes,
                ref TimeStamp);

            // For this first call, SEC_I_CONTINUE_NEEDED is the only accepted result; anything
            // else throws with the status code.
            if (RetCode == NT_SSPI.SEC_I_CONTINUE_NEEDED)
            {
                if (Sbd.count > 0)
                {
                    // Transfers the data back to the client, and frees up the handle
                    SecurityBufferClass OutToken = new SecurityBufferClass(Sbd.securityBufferArray);
                    NT_SSPI.FreeContextBuffer(Sbd.securityBufferArray);

                    m_socket.Send(OutToken.token);
                }
            }
            else
            {
                throw (new Exception("InitializeSecurityContext failed " + RetCode.ToString()));
            }
            return SecurityContext;
        }

        private void GetServerResponse()
        {
            FireDebug("Receiving SecureSecureHello", DebugModes.Verbose);
            SecurityBufferDescriptor Sbd, Stc;
            const int SECURITY_NATIVE_DREP = 0x10;

            // Starts at 0x2000 bytes and doubles whenever a single unfinished record fills it.
            byte[] Buf = new byte[0x2000];
            int BytesRecv;	// Bytes received on the wire
            int Requirements = (int)(ContextFlags.ReplayDetect | ContextFlags.SequenceDetect | ContextFlags.Confidentiality | ContextFlags.AllocateMemory | ContextFlags.ExtendedError | ContextFlags.Stream);

            int ContextAttributes; /* how INITIADE_SECURITY handled/negotiated the request */
            long TimeStamp;
            long NewContext;
            int RetCode;
            int Kept = 0;	// Bytes at the start of Buf that the last round left unprocessed
            do
            {
                // New bytes go after the Kept bytes saved from the last round, and BytesRecv then
                // counts both.
                BytesRecv = m_socket.Receive(Buf, Kept, Buf.Length - Kept, SocketFlags.None);
                if (BytesRecv == 0)
                    throw new Exception("The server closed the connection during the handshake");
                BytesRecv += Kept;
                // The second, empty input buffer is where InitializeSecurityContextW reports
                // leftover input as an Extra buffer.
                Stc = new SecurityBufferDescriptor(new SecurityBufferClass[]
                {
                    new SecurityBufferClass(Buf, 0, BytesRecv, SecurityBufferTypes.Token),
                    new SecurityBufferClass(0, SecurityBufferTypes.Empty)
                });

                Sbd = new SecurityBufferDescriptor(new SecurityBufferClass[] { new SecurityBufferClass(0, SecurityBufferTypes.Token) });
                ContextAttributes = 0;
                TimeStamp = 0;
                NewContext = 0;

                RetCode = NT_SSPI.InitializeSecurityContextW(
                    ref m_CredentialsHandle,
                    ref m_SecurityContext,
                    null,
                    Requirements,
                    0,
                    SECURITY_NATIVE_DREP,
                    ref Stc,
                    0,
                    ref NewContext,
                    ref Sbd,
                    ref ContextAttributes,
                    ref TimeStamp);

                // An unfinished record is not taken: it is handed in again with the bytes that complete it.
                if (RetCode == NT_SSPI.SEC_E_INCOMPLETE_MESSAGE)
                {
                    // All bytes are kept and more are read; once they fill Buf, 8192 bytes grow to
                    // 16384 so that the next read has room.
                    Kept = BytesRecv;
                    if (Kept == Buf.Length)
                        Array.Resize(ref Buf, Buf.Length * 2);
                    continue;
                }
                // Bytes the call left over (the start of the next record, or data after the handshake) come first in the next round.
                SecurityBufferClass[] Input = Stc.MarshallBuffers();
                Kept = Input[1].type == (int)SecurityBufferTypes.Extra ? Input[1].size : 0;
                // The Extra bytes are the last Kept bytes of the input and are moved to the front:
                // with BytesRecv 300 and 40 extra bytes, bytes 260–299 become bytes 0–39.
                Array.Copy(Buf, BytesRecv - Kept, Buf, 0, Kept);

                // On success, on continue-needed, or on a failure that still came with an
                // extended-error token, any token produced is sent to the server. The loop ends
                // when a round produces no token and needs no further one, when the output
                // descriptor holds no buffer, or on any other status.
                if (RetCode == NT_SSPI.SEC_E_OK ||
                    RetCode == NT_SSPI.SEC_I_CONTINUE_NEEDED ||
                    ((RetCode & 0x80000000) != 0 && ((ContextAttributes & NT_SSPI.ISC_RET_EXTENDED_ERROR) != 0)))
                {
                    if (Sbd.count > 0)
                    {
                        SecurityBufferClass secClass = new SecurityBufferClass(Sbd.securityBufferArray);
                        if (secClass.size > 0)
                        {
                            NT_SSPI.FreeContextBuffer(Sbd.securityBufferArray);
                            m_socket.Send(secClass.token);
                        }
                        else if (RetCode != NT_SSPI.SEC_I_CONTINUE_NEEDED)
                        {
                            break;
                        }
                    }
                    else
                    {
                        break;
                    }
                }
                else
                {
                    break;
                }
            } while (true);

            // A status with the high bit set is an error, even one whose token was sent above.
            if ((RetCode & 0x80000000) != 0)
            {
                throw (new Exception("Error returned by IntializeSecurityContext: " + RetCode.ToString("x")));
            }
            // Only SEC_E_OK completes the handshake; a loop that ended on any other status throws.
            if (RetCode == NT_SSPI.SEC_E_OK)
            {
                SecurityBufferClass[] Buffers = Stc.MarshallBuffers();
                if (Buffers.Length >= 1)
                {
                    NT_SSPI.FreeContextBuffer(Stc.securityBufferArray);
                }
                // Data the server sent right after the handshake is decrypted by the first Receive.
                if (Kept > 0)
                {
                    m_Extra = new byte[Kept];
                    Array.Copy(Buf, 0, m_Extra, 0, Kept);
                }

            }
            else
            {
                throw (new Exception("Error returned by IntializeSecurityContext: " + RetCode.ToString("x")));
            }
            FireDebug("Secure connection established", DebugModes.Verbose);
        }

        public override EndPoint LocalEndPoint
        {
            get
            {
                return base.LocalEndPoint;
            }
        }

        public CertificateStoreFlags CertStoreFlags
        {
            get { return m_CertificateStoreFlags; }
            set { m_CertificateStoreFlags = value; }
        }

        public string CertificateStoreName
        {
            get { return m_StoreName; }
            set { m_StoreName = value; }
        }

        /// <summary>
        /// Must be set before Connect for the handshake to run automatically; with Disabled, Send
        /// and Receive are not encrypted.
        /// </summary>
        public SecureProtocols SecureProtocol
        {
            get { return m_SecureProtocol; }
            set { m_SecureProtocol = value; }
        }

        /// <summary>
        /// OpenCredentials uses this name to find the client certificate, so it has to be set
        /// before StartTLS.
        /// </summary>
        public string CertificateName
        {
            get { return m_CertificateName; }
            set { m_CertificateName = value; }
        }

        /// <summary>
        /// True only after StartTLS has finished the handshake without an exception.
        /// </summary>
        public bool SecureConnection
        {
            get { return m_SecureConnection; }
        }

    }
}
