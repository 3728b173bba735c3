/*
 * Shared by the crypt32 and security stand-ins: what a "certificate context" is here, a
 * certificate with its private key, loaded from the PEM folder store by crypt32.c.
 */
#include <openssl/evp.h>
#include <openssl/x509.h>

typedef struct {
    X509 *cert;
    EVP_PKEY *key;
} EVBEDEX_CERT_CONTEXT;
