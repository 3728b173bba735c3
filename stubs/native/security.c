/*
 * Stand-in for Windows' security.dll (SSPI with the Schannel package), client side only:
 * AcquireCredentialsHandle, InitializeSecurityContextW, QueryContextAttributes,
 * EncryptMessage, DecryptMessage and FreeContextBuffer, handing on to OpenSSL through
 * memory BIOs. The handshake tokens and records are real TLS (1.2 at most, as Windows'
 * Schannel of that time), carried over the caller's own socket. Credentials use the
 * client certificate and key of the certificate context that crypt32.c found; the
 * server's certificate is left to the caller to check, as the managed code asks.
 * Output tokens and decrypted data are allocated here and never freed, since the managed
 * caller frees its own buffer descriptors instead.
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <openssl/err.h>
#include <openssl/ssl.h>
#include "certcontext.h"

#define SEC_E_OK 0
#define SEC_I_CONTINUE_NEEDED 0x00090312
#define SEC_I_CONTEXT_EXPIRED 0x00090317
#define SEC_E_INCOMPLETE_MESSAGE ((int)0x80090318)
#define SEC_E_INTERNAL_ERROR ((int)0x80090304)
#define SEC_E_INVALID_TOKEN ((int)0x80090308)
#define SECBUFFER_EMPTY 0
#define SECBUFFER_DATA 1
#define SECBUFFER_TOKEN 2
#define SECBUFFER_EXTRA 5
#define SECBUFFER_STREAM_TRAILER 6
#define SECBUFFER_STREAM_HEADER 7
#define SECPKG_ATTR_STREAM_SIZES 4
#define TLS_HEADER 5
#define TLS_TRAILER 2048
#define TLS_MAXIMUM_MESSAGE 16384

typedef struct { uint32_t cbBuffer; uint32_t BufferType; void *pvBuffer; } SecBuffer;
typedef struct { uint32_t ulVersion; uint32_t cBuffers; SecBuffer *pBuffers; } SecBufferDesc;
typedef struct {
    uint32_t dwVersion, cCreds; EVBEDEX_CERT_CONTEXT **paCred; void *hRootStore;
    uint32_t cMappers; void *aphMappers; uint32_t cSupportedAlgs; void *palgSupportedAlgs;
    uint32_t grbitEnabledProtocols, dwMinimumCipherStrength, dwMaximumCipherStrength;
    uint32_t dwSessionLifespan, dwFlags, dwCredFormat;
} SCHANNEL_CRED;
typedef struct { uint32_t cbHeader, cbTrailer, cbMaximumMessage, cBuffers, cbBlockSize; } StreamSizes;
typedef struct { SSL *ssl; BIO *in; BIO *out; } Context;

int AcquireCredentialsHandle(const uint16_t *principal, const uint16_t *package, int usage, int logonId,
                             SCHANNEL_CRED *auth, int keyCallback, int keyArgument, int64_t *handle, int64_t *expiry)
{
    (void)principal; (void)package; (void)usage; (void)logonId; (void)keyCallback; (void)keyArgument;
    SSL_CTX *ctx = SSL_CTX_new(TLS_client_method());
    if (!ctx)
        return SEC_E_INTERNAL_ERROR;
    SSL_CTX_set_max_proto_version(ctx, TLS1_2_VERSION);
    SSL_CTX_set_verify(ctx, SSL_VERIFY_NONE, NULL);
    if (auth && auth->cCreds > 0 && auth->paCred && auth->paCred[0]) {
        EVBEDEX_CERT_CONTEXT *cert = auth->paCred[0];
        if (SSL_CTX_use_certificate(ctx, cert->cert) != 1 || !cert->key || SSL_CTX_use_PrivateKey(ctx, cert->key) != 1) {
            SSL_CTX_free(ctx);
            return SEC_E_INTERNAL_ERROR;
        }
    }
    *handle = (int64_t)(intptr_t)ctx;
    if (expiry)
        *expiry = 0;
    return SEC_E_OK;
}

/* Everything OpenSSL wrote, as one token in the first output buffer. */
static uint32_t take_output(Context *c, SecBufferDesc *output)
{
    int pending = BIO_pending(c->out);
    if (!output || output->cBuffers < 1)
        return 0;
    output->pBuffers[0].BufferType = SECBUFFER_TOKEN;
    output->pBuffers[0].cbBuffer = 0;
    output->pBuffers[0].pvBuffer = NULL;
    if (pending <= 0)
        return 0;
    output->pBuffers[0].pvBuffer = malloc(pending);
    output->pBuffers[0].cbBuffer = BIO_read(c->out, output->pBuffers[0].pvBuffer, pending);
    return output->pBuffers[0].cbBuffer;
}

/* How many bytes of the buffer are whole TLS records. */
static uint32_t whole_records(const unsigned char *bytes, uint32_t length)
{
    uint32_t whole = 0;
    while (whole + TLS_HEADER <= length && whole + TLS_HEADER + ((bytes[whole + 3] << 8) | bytes[whole + 4]) <= length)
        whole += TLS_HEADER + ((bytes[whole + 3] << 8) | bytes[whole + 4]);
    return whole;
}

/* The first call passes 0 for the context and the input (as 32-bit ints), later calls pointers.
 * As Schannel does, only whole records of the input token are taken: with none, nothing is taken
 * and the answer is SEC_E_INCOMPLETE_MESSAGE; bytes after them come back as an extra buffer. */
int InitializeSecurityContextW(int64_t *credential, void *contextIn, const uint16_t *target, int requirements,
                               int reserved1, int representation, void *input, int reserved2,
                               int64_t *contextOut, SecBufferDesc *output, int *attributes, int64_t *expiry)
{
    (void)target; (void)requirements; (void)reserved1; (void)representation; (void)reserved2; (void)expiry;
    Context *c;
    *attributes = 0;
    if ((uint32_t)(uintptr_t)contextIn == 0) {
        c = calloc(1, sizeof *c);
        c->ssl = SSL_new((SSL_CTX *)(intptr_t)*credential);
        c->in = BIO_new(BIO_s_mem());
        c->out = BIO_new(BIO_s_mem());
        SSL_set_bio(c->ssl, c->in, c->out);
        SSL_set_connect_state(c->ssl);
        *contextOut = (int64_t)(intptr_t)c;
    } else {
        c = (Context *)(intptr_t)*(int64_t *)contextIn;
        *contextOut = (int64_t)(intptr_t)c;
    }
    if ((uint32_t)(uintptr_t)input != 0) {
        SecBufferDesc *in = input;
        SecBuffer *token = &in->pBuffers[0];
        uint32_t whole = whole_records(token->pvBuffer, token->cbBuffer);
        if (whole == 0)
            return SEC_E_INCOMPLETE_MESSAGE;
        BIO_write(c->in, token->pvBuffer, whole);
        if (whole < token->cbBuffer && in->cBuffers > 1)
            in->pBuffers[1] = (SecBuffer){ token->cbBuffer - whole, SECBUFFER_EXTRA, (unsigned char *)token->pvBuffer + whole };
    }
    int done = SSL_do_handshake(c->ssl);
    take_output(c, output);
    if (done == 1)
        return SEC_E_OK;
    if (SSL_get_error(c->ssl, done) == SSL_ERROR_WANT_READ)
        return SEC_I_CONTINUE_NEEDED;
    ERR_clear_error();
    return SEC_E_INTERNAL_ERROR;
}

int QueryContextAttributes(int64_t *context, int attribute, void *buffer)
{
    (void)context;
    if (attribute != SECPKG_ATTR_STREAM_SIZES)
        return SEC_E_INTERNAL_ERROR;
    StreamSizes *sizes = buffer;
    sizes->cbHeader = TLS_HEADER;
    sizes->cbTrailer = TLS_TRAILER;
    sizes->cbMaximumMessage = TLS_MAXIMUM_MESSAGE;
    sizes->cBuffers = 4;
    sizes->cbBlockSize = 16;
    return SEC_E_OK;
}

static SecBuffer *find(SecBufferDesc *desc, uint32_t type)
{
    for (uint32_t i = 0; i < desc->cBuffers; i++)
        if (desc->pBuffers[i].BufferType == type)
            return &desc->pBuffers[i];
    return NULL;
}

/* The data buffer is encrypted into TLS records laid out as header, data (in place) and trailer. */
int EncryptMessage(int64_t *context, int quality, SecBufferDesc *message, int sequence)
{
    (void)quality; (void)sequence;
    Context *c = (Context *)(intptr_t)*context;
    SecBuffer *header = find(message, SECBUFFER_STREAM_HEADER), *data = find(message, SECBUFFER_DATA),
              *trailer = find(message, SECBUFFER_STREAM_TRAILER);
    if (!header || !data || !trailer || data->cbBuffer > TLS_MAXIMUM_MESSAGE)
        return SEC_E_INVALID_TOKEN;
    if (data->cbBuffer > 0 && SSL_write(c->ssl, data->pvBuffer, data->cbBuffer) <= 0)
        return SEC_E_INTERNAL_ERROR;
    int total = BIO_pending(c->out);
    if ((uint32_t)total > header->cbBuffer + data->cbBuffer + trailer->cbBuffer || (uint32_t)total < TLS_HEADER + data->cbBuffer)
        return SEC_E_INTERNAL_ERROR;
    BIO_read(c->out, header->pvBuffer, TLS_HEADER);
    header->cbBuffer = TLS_HEADER;
    BIO_read(c->out, data->pvBuffer, data->cbBuffer);
    trailer->cbBuffer = total - TLS_HEADER - data->cbBuffer;
    BIO_read(c->out, trailer->pvBuffer, trailer->cbBuffer);
    return SEC_E_OK;
}

/* Decrypts the whole records in the data buffer; a partial record that follows comes back as extra. */
int DecryptMessage(int64_t *context, SecBufferDesc *message, int sequence, int quality)
{
    (void)sequence; (void)quality;
    Context *c = (Context *)(intptr_t)*context;
    if (message->cBuffers < 4 || message->pBuffers[0].BufferType != SECBUFFER_DATA)
        return SEC_E_INVALID_TOKEN;
    const unsigned char *bytes = message->pBuffers[0].pvBuffer;
    uint32_t length = message->pBuffers[0].cbBuffer, whole = whole_records(bytes, length);
    if (whole == 0)
        return SEC_E_INCOMPLETE_MESSAGE;
    BIO_write(c->in, bytes, whole);

    size_t size = 0, room = whole;
    unsigned char *plain = malloc(room);
    int n, status = SEC_E_OK;
    while ((n = SSL_read(c->ssl, plain + size, room - size)) > 0) {
        size += n;
        if (size == room)
            plain = realloc(plain, room *= 2);
    }
    int error = SSL_get_error(c->ssl, n);
    if (error == SSL_ERROR_ZERO_RETURN)
        status = SEC_I_CONTEXT_EXPIRED;
    else if (error != SSL_ERROR_WANT_READ) {
        ERR_clear_error();
        return SEC_E_INTERNAL_ERROR;
    }
    SecBuffer *b = message->pBuffers;
    b[0] = (SecBuffer){ 0, SECBUFFER_STREAM_HEADER, NULL };
    b[1] = (SecBuffer){ (uint32_t)size, SECBUFFER_DATA, plain };
    b[2] = (SecBuffer){ 0, SECBUFFER_STREAM_TRAILER, NULL };
    b[3] = (SecBuffer){ 0, SECBUFFER_EMPTY, NULL };
    if (whole < length) {
        void *extra = malloc(length - whole);
        memcpy(extra, bytes + whole, length - whole);
        b[3] = (SecBuffer){ length - whole, SECBUFFER_EXTRA, extra };
    }
    return status;
}

int FreeContextBuffer(void *buffer)
{
    free(buffer);
    return SEC_E_OK;
}
