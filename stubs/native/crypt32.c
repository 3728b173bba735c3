/*
 * Stand-in for Windows' crypt32.dll: CertOpenStore and CertFindCertificateInStore only,
 * over a folder of PEM files. Setting: EVBEDEX_CERT_STORE names the folder; a store is
 * its subfolder of the store's name (for example MY), holding NAME.crt certificates with
 * their NAME.key private keys (or both in one NAME.pem). A certificate is found when its
 * subject holds the text searched for, ignoring case, as CERT_FIND_SUBJECT_STR does.
 * Contexts and stores are never freed, as the managed caller never frees them.
 */
#include <dirent.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <openssl/pem.h>
#include "certcontext.h"

static char *narrow(const uint16_t *wide)
{
    size_t n = 0;
    while (wide && wide[n]) n++;
    char *text = malloc(n + 1);
    for (size_t i = 0; i < n; i++)
        text[i] = wide[i] < 128 ? (char)wide[i] : '?';
    text[n] = 0;
    return text;
}

void *CertOpenStore(void *provider, int encoding, void *cryptProv, int flags, const uint16_t *storeName)
{
    (void)provider; (void)encoding; (void)cryptProv; (void)flags;
    const char *root = getenv("EVBEDEX_CERT_STORE");
    if (!root || !*root)
        return NULL;
    char *name = narrow(storeName);
    char *path = malloc(strlen(root) + strlen(name) + 2);
    sprintf(path, "%s/%s", root, name);
    free(name);
    DIR *dir = opendir(path);
    if (!dir) {
        free(path);
        return NULL;
    }
    closedir(dir);
    return path;
}

static int has_text(const char *text, const char *part)
{
    size_t n = strlen(part);
    for (; *text; text++)
        if (strncasecmp(text, part, n) == 0)
            return 1;
    return n == 0;
}

void *CertFindCertificateInStore(void *store, int encoding, int findFlags, int findType,
                                 const uint16_t *findText, void *previous)
{
    (void)encoding; (void)findFlags; (void)findType; (void)previous;
    if (!store)
        return NULL;
    char *wanted = narrow(findText);
    EVBEDEX_CERT_CONTEXT *found = NULL;
    DIR *dir = opendir((const char *)store);
    struct dirent *entry;
    while (dir && !found && (entry = readdir(dir)) != NULL) {
        size_t len = strlen(entry->d_name);
        if (len < 5 || (strcmp(entry->d_name + len - 4, ".crt") && strcmp(entry->d_name + len - 4, ".pem")))
            continue;
        char path[4096];
        snprintf(path, sizeof path, "%s/%s", (const char *)store, entry->d_name);
        FILE *f = fopen(path, "r");
        if (!f)
            continue;
        X509 *cert = PEM_read_X509(f, NULL, NULL, NULL);
        EVP_PKEY *key = PEM_read_PrivateKey(f, NULL, NULL, NULL);
        fclose(f);
        if (!cert)
            continue;
        char subject[1024];
        X509_NAME_oneline(X509_get_subject_name(cert), subject, sizeof subject);
        if (!has_text(subject, wanted)) {
            X509_free(cert);
            EVP_PKEY_free(key);
            continue;
        }
        if (!key) {
            snprintf(path + strlen(path) - 4, 5, ".key");
            if ((f = fopen(path, "r")) != NULL) {
                key = PEM_read_PrivateKey(f, NULL, NULL, NULL);
                fclose(f);
            }
        }
        found = calloc(1, sizeof *found);
        found->cert = cert;
        found->key = key;
    }
    if (dir)
        closedir(dir);
    free(wanted);
    return found;
}
