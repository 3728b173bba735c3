/*
 * Acquires an outbound SSPI credentials handle for one client certificate and a set of enabled
 * protocols. The constructor only stores the certificate context and protocols.
 * AcquireCredentialsHandle fills the SChannelCred and makes the native call. Handle reads the
 * resulting value, which is zero before that call.
 */
using System;
using System.Runtime.InteropServices;


namespace Weldatia.Net.Sockets
{
    class Credentials
    {
        long m_CredentialsHandle;
        IntPtr m_CertContext;
        SecureSocket.SecureProtocols m_Protocol;
        SChannelCred m_SChannelCreds = new SChannelCred( 4 );
        IntPtr m_Expiry = IntPtr.Zero;

        internal Credentials( IntPtr CertContext, SecureSocket.SecureProtocols Protocol )
        {
            m_CertContext = CertContext;
            m_Protocol = Protocol;
        }

        internal long Handle
        {
            get
            {
                return m_CredentialsHandle;
            }
        }

        internal long AcquireCredentialsHandle()
        {
            m_SChannelCreds.cCreds = 1;

            // Creating pinned memory
            GCHandle gcHandle = GCHandle.Alloc( m_CertContext, GCHandleType.Pinned );
            // Pinning the boxed IntPtr yields the address of a one-element array of certificate
            // pointers, which matches cCreds = 1.
            IntPtr pointer = gcHandle.AddrOfPinnedObject();

            m_SChannelCreds.certContextArray = pointer;

            m_SChannelCreds.grbitEnabledProtocols = ( int ) m_Protocol;

            // The side using this object is client; no default credentials, server certificate is validated manually.
            m_SChannelCreds.dwFlags = 0x00000018;

            string Security_Package = "Microsoft Unified Security Protocol Provider";

            long timestamp = 0;

            NT_SSPI.AcquireCredentialsHandle(
                null,
                Security_Package,
                ( int ) SecurityPackageCredentialsUsage.SECPKG_CRED_OUTBOUND,
                0,
                ref m_SChannelCreds,
                0,
                0,
                ref m_CredentialsHandle,
                ref timestamp );

            // The pin is released right after the native call, so the address stored in
            // certContextArray must not be used afterwards.
            gcHandle.Free();

            return m_CredentialsHandle;
        }
    }
}
