/*
 * Replacement, on Linux, of the crypt32.dll and advapi32.dll functions that Certificate, CryptoInterop and
 * SignatureHelper call, done with OpenSSL. Certificate contexts and stores keep Windows' layouts (64-bit),
 * reference counts and two-call size protocol; Win32 error codes are returned in errno.
 * Store providers: 8 (a certificate file: DER, PEM or PKCS#7, with its chain), 10 (a system store by name:
 * the folder EASENDMAIL_CERT_STORE_DIR/<name>, default $HOME/.easendmail/certstores/<name>, holding certificate
 * files and password-less PFX files); 16 (LDAP) is not available and fails as an unreachable store does.
 */
#define _GNU_SOURCE
#include <errno.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <stdio.h>
#include <time.h>
#include <dirent.h>
#include <openssl/x509.h>
#include <openssl/pem.h>
#include <openssl/pkcs12.h>
#include <openssl/pkcs7.h>
#include <openssl/cms.h>
#include <openssl/evp.h>
#include <openssl/err.h>

typedef int BOOL;
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_PASSWORD 86
#define ERROR_INVALID_PARAMETER 87
#define ERROR_MORE_DATA 234
#define ERROR_DS_SERVER_DOWN 8250
#define CRYPT_E_NOT_FOUND ((int)0x80092004)
#define CRYPT_E_SELF_SIGNED ((int)0x80092007)
#define CRYPT_E_NO_KEY_PROPERTY ((int)0x8009200B)
#define CRYPT_E_NO_MATCH ((int)0x80092009)
#define NTE_BAD_ALGID ((int)0x80090008)
#define NTE_BAD_TYPE ((int)0x8009000A)
#define NTE_FAIL ((int)0x80090020)
#define CERT_FIND_SUBJECT_STR 0x80007
#define CERT_KEY_PROV_INFO_PROP_ID 2
#define ENCODING 0x10001

typedef struct { uint32_t cbData; uint8_t *pbData; } BLOB;
typedef struct { char *pszObjId; BLOB Parameters; } ALGORITHM;
typedef struct { uint32_t cbData; uint8_t *pbData; uint32_t cUnusedBits; } BIT_BLOB;
typedef struct { ALGORITHM Algorithm; BIT_BLOB PublicKey; } PUBLIC_KEY_INFO;
typedef struct { uint32_t low, high; } FILETIME;
typedef struct {
    uint32_t dwVersion; BLOB SerialNumber; ALGORITHM SignatureAlgorithm; BLOB Issuer;
    FILETIME NotBefore, NotAfter; BLOB Subject; PUBLIC_KEY_INFO SubjectPublicKeyInfo;
    BIT_BLOB IssuerUniqueId, SubjectUniqueId; uint32_t cExtension; void *rgExtension;
} CERT_INFO;

typedef struct Store Store;
typedef struct Context {
    uint32_t dwCertEncodingType; uint8_t *pbCertEncoded; uint32_t cbCertEncoded; CERT_INFO *pCertInfo; Store *hCertStore;
    /* private */
    int refs; X509 *x509; EVP_PKEY *key; CERT_INFO info; char algorithmOid[64], keyOid[64];
    uint8_t *serial, *issuer, *subject, *keyParams, *keyBits;
} Context;

struct Store { int refs; int count; Context **items; };

typedef struct { EVP_PKEY *key; } Provider;
typedef struct { EVP_MD_CTX *md; const EVP_MD *type; Provider *prov; uint8_t value[EVP_MAX_MD_SIZE]; unsigned int length; int done; } Hash;

typedef struct {
    uint32_t cbSize, dwMsgEncodingType; Context *pSigningCert; ALGORITHM HashAlgorithm; void *pvHashAuxInfo;
    uint32_t cMsgCert; Context **rgpMsgCert; uint32_t cMsgCrl; void *rgpMsgCrl; uint32_t cAuthAttr; void *rgAuthAttr;
    uint32_t cUnauthAttr; void *rgUnauthAttr; uint32_t dwFlags, dwInnerContentType; ALGORITHM HashEncryptionAlgorithm; void *pvHashEncryptionAuxInfo;
} SIGN_PARA;

typedef struct { uint32_t cbSize, dwMsgEncodingType; uintptr_t hCryptProv; ALGORITHM ContentEncryptionAlgorithm; } ENCRYPT_PARA;

static BOOL fail(int code) { errno = code; return 0; }

/* DER content of the first TLV at p: sets *content and returns its length, *next past the TLV */
static long der_item(const uint8_t *p, const uint8_t **content, const uint8_t **next)
{
    long len = p[1];
    int header = 2;
    if (len & 0x80) {
        int n = len & 0x7f;
        len = 0;
        for (int i = 0; i < n; i++) len = (len << 8) | p[2 + i];
        header += n;
    }
    *content = p + header;
    *next = p + header + len;
    return len;
}

static uint8_t *der_copy(const uint8_t *p, long n) { uint8_t *c = malloc(n ? n : 1); memcpy(c, p, n); return c; }

static void filetime(const ASN1_TIME *t, FILETIME *ft)
{
    struct tm tm;
    ASN1_TIME_to_tm(t, &tm);
    uint64_t v = ((uint64_t)timegm(&tm) + 11644473600ULL) * 10000000ULL;
    ft->low = (uint32_t)v;
    ft->high = (uint32_t)(v >> 32);
}

static Context *context_new(X509 *x509, EVP_PKEY *key)
{
    Context *c = calloc(1, sizeof(Context));
    c->refs = 1;
    c->x509 = x509;
    c->key = key;
    c->dwCertEncodingType = ENCODING;
    c->cbCertEncoded = i2d_X509(x509, &c->pbCertEncoded);
    c->pCertInfo = &c->info;
    CERT_INFO *info = &c->info;
    info->dwVersion = (uint32_t)X509_get_version(x509);

    uint8_t *der = NULL;
    const uint8_t *content, *next;
    int n = i2d_ASN1_INTEGER(X509_get_serialNumber(x509), &der);
    long len = der_item(der, &content, &next);
    c->serial = malloc(len ? len : 1);
    for (long i = 0; i < len; i++) c->serial[i] = content[len - 1 - i];
    info->SerialNumber.cbData = (uint32_t)len;
    info->SerialNumber.pbData = c->serial;
    OPENSSL_free(der);

    OBJ_obj2txt(c->algorithmOid, sizeof(c->algorithmOid), X509_get0_tbs_sigalg(x509)->algorithm, 1);
    info->SignatureAlgorithm.pszObjId = c->algorithmOid;
    der = NULL;
    info->Issuer.cbData = i2d_X509_NAME(X509_get_issuer_name(x509), &der);
    info->Issuer.pbData = c->issuer = der;
    der = NULL;
    info->Subject.cbData = i2d_X509_NAME(X509_get_subject_name(x509), &der);
    info->Subject.pbData = c->subject = der;
    filetime(X509_get0_notBefore(x509), &info->NotBefore);
    filetime(X509_get0_notAfter(x509), &info->NotAfter);

    /* SubjectPublicKeyInfo ::= SEQUENCE { SEQUENCE { OID, parameters }, BIT STRING } */
    der = NULL;
    n = i2d_X509_PUBKEY(X509_get_X509_PUBKEY(x509), &der);
    const uint8_t *spki, *alg, *end, *oid, *bits;
    der_item(der, &spki, &end);
    long algLen = der_item(spki, &alg, &next);
    const uint8_t *bitsTlv = next;
    long oidLen = der_item(alg, &oid, &next);
    ASN1_OBJECT *obj = NULL;
    const uint8_t *o = alg;
    d2i_ASN1_OBJECT(&obj, &o, next - alg);
    OBJ_obj2txt(c->keyOid, sizeof(c->keyOid), obj, 1);
    ASN1_OBJECT_free(obj);
    info->SubjectPublicKeyInfo.Algorithm.pszObjId = c->keyOid;
    info->SubjectPublicKeyInfo.Algorithm.Parameters.cbData = (uint32_t)(alg + algLen - next);
    info->SubjectPublicKeyInfo.Algorithm.Parameters.pbData = c->keyParams = der_copy(next, alg + algLen - next);
    long bitsLen = der_item(bitsTlv, &bits, &next);
    info->SubjectPublicKeyInfo.PublicKey.cbData = (uint32_t)(bitsLen - 1);
    info->SubjectPublicKeyInfo.PublicKey.pbData = c->keyBits = der_copy(bits + 1, bitsLen - 1);
    info->SubjectPublicKeyInfo.PublicKey.cUnusedBits = bits[0];
    (void)oidLen; (void)n;
    OPENSSL_free(der);
    return c;
}

BOOL CertFreeCertificateContext(Context *c)
{
    if (c && --c->refs == 0) {
        X509_free(c->x509);
        EVP_PKEY_free(c->key);
        OPENSSL_free(c->pbCertEncoded);
        OPENSSL_free(c->issuer);
        OPENSSL_free(c->subject);
        free(c->serial);
        free(c->keyParams);
        free(c->keyBits);
        free(c);
    }
    return 1;
}

Context *CertDuplicateCertificateContext(Context *c)
{
    if (c) c->refs++;
    return c;
}

static Store *store_new(void) { Store *s = calloc(1, sizeof(Store)); s->refs = 1; return s; }

static void store_add(Store *s, X509 *x509, EVP_PKEY *key)
{
    Context *c = context_new(x509, key);
    c->hCertStore = s;
    s->items = realloc(s->items, sizeof(Context *) * (s->count + 1));
    s->items[s->count++] = c;
}

Store *CertDuplicateStore(Store *s) { s->refs++; return s; }

BOOL CertCloseStore(Store *s, uint32_t flags)
{
    if (s && --s->refs == 0) {
        for (int i = 0; i < s->count; i++) {
            s->items[i]->hCertStore = NULL;
            CertFreeCertificateContext(s->items[i]);
        }
        free(s->items);
        free(s);
    }
    return 1;
}

static char *utf8(const uint16_t *w)
{
    size_t n = 0, cap = 16;
    char *s = malloc(cap);
    for (; w && *w; w++) {
        if (n + 4 >= cap) s = realloc(s, cap *= 2);
        uint16_t c = *w;
        if (c < 0x80) s[n++] = (char)c;
        else if (c < 0x800) { s[n++] = (char)(0xC0 | (c >> 6)); s[n++] = (char)(0x80 | (c & 0x3F)); }
        else { s[n++] = (char)(0xE0 | (c >> 12)); s[n++] = (char)(0x80 | ((c >> 6) & 0x3F)); s[n++] = (char)(0x80 | (c & 0x3F)); }
    }
    s[n] = 0;
    return s;
}

static int load_pfx(Store *s, const uint8_t *data, long len, const char *password)
{
    const uint8_t *p = data;
    PKCS12 *p12 = d2i_PKCS12(NULL, &p, len);
    if (!p12) return CRYPT_E_NO_MATCH;
    EVP_PKEY *key = NULL;
    X509 *cert = NULL;
    STACK_OF(X509) *ca = NULL;
    int ok = PKCS12_parse(p12, password, &key, &cert, &ca);
    if (!ok && password[0] == 0) ok = PKCS12_parse(p12, NULL, &key, &cert, &ca);
    PKCS12_free(p12);
    if (!ok) return ERROR_INVALID_PASSWORD;
    /* the key goes with the certificate it belongs to */
    if (!ca) ca = sk_X509_new_null();
    if (cert) sk_X509_unshift(ca, cert);
    for (int i = 0; i < sk_X509_num(ca); i++) {
        X509 *x = X509_dup(sk_X509_value(ca, i));
        int own = key && X509_check_private_key(x, key);
        if (own) EVP_PKEY_up_ref(key);
        store_add(s, x, own ? key : NULL);
    }
    ERR_clear_error();
    sk_X509_pop_free(ca, X509_free);
    EVP_PKEY_free(key);
    return 0;
}

/* DER or PEM certificates, or PKCS#7 */
static int load_certificates(Store *s, const uint8_t *data, long len)
{
    int before = s->count;
    const uint8_t *p = data;
    X509 *x = d2i_X509(NULL, &p, len);
    if (x) { store_add(s, x, NULL); return 0; }
    p = data;
    PKCS7 *p7 = d2i_PKCS7(NULL, &p, len);
    BIO *bio = BIO_new_mem_buf(data, (int)len);
    if (!p7) p7 = PEM_read_bio_PKCS7(bio, NULL, NULL, NULL);
    if (p7 && OBJ_obj2nid(p7->type) == NID_pkcs7_signed && p7->d.sign->cert) {
        for (int i = 0; i < sk_X509_num(p7->d.sign->cert); i++) store_add(s, X509_dup(sk_X509_value(p7->d.sign->cert, i)), NULL);
    } else {
        BIO_free(bio);
        bio = BIO_new_mem_buf(data, (int)len);
        while ((x = PEM_read_bio_X509(bio, NULL, NULL, NULL)) != NULL) store_add(s, x, NULL);
    }
    PKCS7_free(p7);
    BIO_free(bio);
    ERR_clear_error();
    return s->count > before ? 0 : CRYPT_E_NO_MATCH;
}

static uint8_t *read_file(const char *path, long *len)
{
    FILE *f = fopen(path, "rb");
    if (!f) return NULL;
    fseek(f, 0, SEEK_END);
    *len = ftell(f);
    fseek(f, 0, SEEK_SET);
    uint8_t *data = malloc(*len + 1);
    *len = (long)fread(data, 1, *len, f);
    fclose(f);
    return data;
}

Store *PFXImportCertStore(BLOB *pfx, const uint16_t *password, uint32_t flags)
{
    Store *s = store_new();
    char *pass = utf8(password);
    int err = load_pfx(s, pfx->pbData, pfx->cbData, pass);
    free(pass);
    if (err) { CertCloseStore(s, 0); errno = err; return NULL; }
    return s;
}

Store *CertOpenStore(uintptr_t provider, uint32_t encoding, void *prov, uint32_t flags, const uint16_t *para)
{
    if (provider != 8 && provider != 10) { errno = provider == 16 ? ERROR_DS_SERVER_DOWN : ERROR_INVALID_PARAMETER; return NULL; }
    char *name = utf8(para);
    Store *s = store_new();
    int err = 0;
    long len;
    if (provider == 8) {
        uint8_t *data = read_file(name, &len);
        err = data ? load_certificates(s, data, len) : ERROR_FILE_NOT_FOUND;
        free(data);
    } else {
        char dir[4096];
        const char *root = getenv("EASENDMAIL_CERT_STORE_DIR");
        if (root) snprintf(dir, sizeof(dir), "%s/%s", root, name);
        else snprintf(dir, sizeof(dir), "%s/.easendmail/certstores/%s", getenv("HOME") ? getenv("HOME") : "", name);
        DIR *d = opendir(dir);
        struct dirent *e;
        if (!d) err = ERROR_FILE_NOT_FOUND;
        while (d && (e = readdir(d)) != NULL) {
            char path[8192];
            snprintf(path, sizeof(path), "%s/%s", dir, e->d_name);
            uint8_t *data = e->d_name[0] == '.' ? NULL : read_file(path, &len);
            if (data && load_pfx(s, data, len, "") != 0) load_certificates(s, data, len);
            free(data);
        }
        if (d) closedir(d);
    }
    free(name);
    if (err) { CertCloseStore(s, 0); errno = err; return NULL; }
    return s;
}

Context *CertCreateCertificateContext(uint32_t encoding, const uint8_t *data, uint32_t len)
{
    const uint8_t *p = data;
    X509 *x = d2i_X509(NULL, &p, len);
    if (!x) { errno = CRYPT_E_NO_MATCH; return NULL; }
    return context_new(x, NULL);
}

static int index_of(Store *s, Context *c)
{
    for (int i = 0; c && i < s->count; i++)
        if (s->items[i] == c) return i;
    return -1;
}

static void name_string(X509_NAME *name, char *out, size_t size);

Context *CertFindCertificateInStore(Store *s, uint32_t encoding, uint32_t flags, uint32_t type, const uint16_t *para, Context *prev)
{
    int start = index_of(s, prev) + 1;
    CertFreeCertificateContext(prev);
    char *find = type == CERT_FIND_SUBJECT_STR ? utf8(para) : NULL;
    Context *found = NULL;
    for (int i = start; i < s->count && !found; i++) {
        char subject[2048];
        name_string(X509_get_subject_name(s->items[i]->x509), subject, sizeof(subject));
        if (!find || strcasestr(subject, find)) found = CertDuplicateCertificateContext(s->items[i]);
    }
    free(find);
    if (!found) errno = CRYPT_E_NOT_FOUND;
    return found;
}

Context *CertGetIssuerCertificateFromStore(Store *s, Context *subject, Context *prev, uint32_t *flags)
{
    int start = index_of(s, prev) + 1;
    CertFreeCertificateContext(prev);
    if (X509_check_issued(subject->x509, subject->x509) == X509_V_OK) { errno = CRYPT_E_SELF_SIGNED; return NULL; }
    for (int i = start; i < s->count; i++)
        if (X509_check_issued(s->items[i]->x509, subject->x509) == X509_V_OK) return CertDuplicateCertificateContext(s->items[i]);
    errno = CRYPT_E_NOT_FOUND;
    return NULL;
}

/* Windows takes CERT_INFO pointers (issuer and serial number); a context pointer is compared as a certificate */
BOOL CertCompareCertificate(uint32_t encoding, void *a, void *b)
{
    if (*(uint32_t *)a == ENCODING && *(uint32_t *)b == ENCODING)
        return X509_cmp(((Context *)a)->x509, ((Context *)b)->x509) == 0;
    CERT_INFO *x = a, *y = b;
    return x->SerialNumber.cbData == y->SerialNumber.cbData && x->Issuer.cbData == y->Issuer.cbData &&
           !memcmp(x->SerialNumber.pbData, y->SerialNumber.pbData, x->SerialNumber.cbData) &&
           !memcmp(x->Issuer.pbData, y->Issuer.pbData, x->Issuer.cbData);
}

/* CERT_KEY_PROV_INFO: container name, provider name, type, flags, parameters, key spec */
BOOL CertGetCertificateContextProperty(Context *c, uint32_t id, void *data, uint32_t *size)
{
    if (id != CERT_KEY_PROV_INFO_PROP_ID || !c->key) return fail(CRYPT_E_NOT_FOUND);
    char container[64];
    int n = snprintf(container, sizeof(container), "easendmail-%p", (void *)c);
    uint32_t need = 56 + (uint32_t)(n + 1) * 2 + 2;
    if (!data) { *size = need; return 1; }
    if (*size < need) { *size = need; return fail(ERROR_MORE_DATA); }
    memset(data, 0, need);
    uint16_t *name = (uint16_t *)((uint8_t *)data + 56);
    for (int i = 0; i < n; i++) name[i] = (uint8_t)container[i];
    *(uint16_t **)data = name;
    *(uint16_t **)((uint8_t *)data + 8) = name + n + 1;
    *(uint32_t *)((uint8_t *)data + 16) = 1;
    *(uint32_t *)((uint8_t *)data + 48) = 1;
    *size = need;
    return 1;
}

static const char *short_name(int nid)
{
    switch (nid) {
    case NID_commonName: return "CN";
    case NID_organizationName: return "O";
    case NID_organizationalUnitName: return "OU";
    case NID_countryName: return "C";
    case NID_localityName: return "L";
    case NID_stateOrProvinceName: return "S";
    case NID_streetAddress: return "STREET";
    case NID_pkcs9_emailAddress: return "E";
    case NID_domainComponent: return "DC";
    case NID_title: return "T";
    case NID_givenName: return "G";
    case NID_surname: return "SN";
    case NID_serialNumber: return "SERIALNUMBER";
    default: return NULL;
    }
}

/* CERT_X500_NAME_STR: "CN=a, O=b" in the order of the encoding, values with special characters quoted */
static void name_string(X509_NAME *name, char *out, size_t size)
{
    size_t n = 0;
    out[0] = 0;
    for (int i = 0; i < X509_NAME_entry_count(name) && n < size - 1; i++) {
        X509_NAME_ENTRY *e = X509_NAME_get_entry(name, i);
        ASN1_OBJECT *obj = X509_NAME_ENTRY_get_object(e);
        char key[96];
        const char *sn = short_name(OBJ_obj2nid(obj));
        if (sn) snprintf(key, sizeof(key), "%s", sn);
        else { strcpy(key, "OID."); OBJ_obj2txt(key + 4, sizeof(key) - 4, obj, 1); }
        unsigned char *value = NULL;
        ASN1_STRING_to_UTF8(&value, X509_NAME_ENTRY_get_data(e));
        const char *v = value ? (const char *)value : "";
        int quote = v[0] == ' ' || v[0] == '#' || (v[0] && v[strlen(v) - 1] == ' ') || strpbrk(v, ",+=\"\n<>;") != NULL;
        n += snprintf(out + n, size - n, "%s%s=%s", i ? ", " : "", key, quote ? "\"" : "");
        for (const char *p = v; *p && n < size - 2; p++) {
            if (quote && *p == '"') out[n++] = '"';
            out[n++] = *p;
        }
        out[n] = 0;
        if (quote && n < size - 1) { out[n++] = '"'; out[n] = 0; }
        OPENSSL_free(value);
    }
}

uint32_t CertNameToStrW(uint32_t encoding, BLOB *blob, uint32_t type, uint16_t *out, uint32_t size)
{
    const uint8_t *p = blob->pbData;
    X509_NAME *name = d2i_X509_NAME(NULL, &p, blob->cbData);
    char text[4096] = "";
    if (name) name_string(name, text, sizeof(text));
    X509_NAME_free(name);
    /* UTF-8 to UTF-16 */
    uint16_t wide[4096];
    uint32_t n = 0;
    for (const unsigned char *s = (const unsigned char *)text; *s && n < 4095; n++) {
        if (*s < 0x80) wide[n] = *s++;
        else if ((*s & 0xE0) == 0xC0) { wide[n] = (uint16_t)(((s[0] & 0x1F) << 6) | (s[1] & 0x3F)); s += 2; }
        else { wide[n] = (uint16_t)(((s[0] & 0x0F) << 12) | ((s[1] & 0x3F) << 6) | (s[2] & 0x3F)); s += 3; }
    }
    wide[n++] = 0;
    if (!out || size == 0) return n;
    if (size < n) { n = size; wide[n - 1] = 0; }
    memcpy(out, wide, n * 2);
    return n;
}

static BOOL output(const uint8_t *data, long len, uint8_t *out, uint32_t *size)
{
    uint32_t have = *size;
    *size = (uint32_t)len;
    if (!out) return 1;
    if (have < len) return fail(ERROR_MORE_DATA);
    memcpy(out, data, len);
    return 1;
}

static long header_size(long len) { return len < 0x80 ? 2 : len < 0x100 ? 3 : 4; }

static uint8_t *put_header(uint8_t *p, uint8_t tag, long len)
{
    *p++ = tag;
    if (len >= 0x100) { *p++ = 0x82; *p++ = (uint8_t)(len >> 8); }
    else if (len >= 0x80) *p++ = 0x81;
    *p++ = (uint8_t)len;
    return p;
}

/* X509_PUBLIC_KEY_INFO (8), or szOID_RSA_signingTime: a FILETIME as UTCTime */
BOOL CryptEncodeObject(uint32_t encoding, uintptr_t type, const void *info, uint8_t *out, uint32_t *size)
{
    uint8_t *der = NULL;
    long len = 0;
    if (type == 8) {
        const PUBLIC_KEY_INFO *k = info;
        ASN1_OBJECT *obj = OBJ_txt2obj(k->Algorithm.pszObjId, 1);
        uint8_t *oid = NULL;
        int oidLen = i2d_ASN1_OBJECT(obj, &oid);
        ASN1_OBJECT_free(obj);
        long algLen = oidLen + k->Algorithm.Parameters.cbData, bitsLen = k->PublicKey.cbData + 1;
        long bodyLen = header_size(algLen) + algLen + header_size(bitsLen) + bitsLen;
        der = malloc(header_size(bodyLen) + bodyLen);
        uint8_t *p = put_header(der, 0x30, bodyLen);
        p = put_header(p, 0x30, algLen);
        memcpy(p, oid, oidLen);
        memcpy(p + oidLen, k->Algorithm.Parameters.pbData, k->Algorithm.Parameters.cbData);
        p = put_header(p + algLen, 0x03, bitsLen);
        *p = (uint8_t)k->PublicKey.cUnusedBits;
        memcpy(p + 1, k->PublicKey.pbData, k->PublicKey.cbData);
        len = header_size(bodyLen) + bodyLen;
        OPENSSL_free(oid);
        BOOL ok = output(der, len, out, size);
        free(der);
        return ok;
    }
    if (type > 0xFFFF && strcmp((const char *)type, "1.2.840.113549.1.9.5") == 0) {
        const FILETIME *ft = info;
        uint64_t v = ((uint64_t)ft->high << 32) | ft->low;
        ASN1_TIME *t = ASN1_TIME_set(NULL, (time_t)(v / 10000000ULL - 11644473600ULL));
        len = i2d_ASN1_TIME(t, &der);
        ASN1_TIME_free(t);
        BOOL ok = output(der, len, out, size);
        OPENSSL_free(der);
        return ok;
    }
    return fail(CRYPT_E_NO_MATCH);
}

static BIO *content_bio(uint32_t count, uint8_t **data, uint32_t *sizes)
{
    BIO *bio = BIO_new(BIO_s_mem());
    for (uint32_t i = 0; i < count; i++) BIO_write(bio, data[i], (int)sizes[i]);
    return bio;
}

static BOOL output_cms(CMS_ContentInfo *cms, uint8_t *out, uint32_t *size)
{
    uint8_t *der = NULL;
    long len = cms ? i2d_CMS_ContentInfo(cms, &der) : -1;
    CMS_ContentInfo_free(cms);
    if (len < 0) { ERR_clear_error(); return fail(NTE_FAIL); }
    BOOL ok = output(der, len, out, size);
    OPENSSL_free(der);
    return ok;
}

BOOL CryptSignMessage(SIGN_PARA *para, BOOL detached, uint32_t count, uint8_t **data, uint32_t *sizes, uint8_t *out, uint32_t *size)
{
    Context *signer = para->pSigningCert;
    if (!signer || !signer->key) return fail(CRYPT_E_NO_KEY_PROPERTY);
    const EVP_MD *md = EVP_get_digestbyobj(OBJ_txt2obj(para->HashAlgorithm.pszObjId, 1));
    if (!md) return fail(NTE_BAD_ALGID);
    unsigned int flags = CMS_BINARY | CMS_PARTIAL | (detached ? CMS_DETACHED : 0);
    STACK_OF(X509) *certs = sk_X509_new_null();
    for (uint32_t i = 0; i < para->cMsgCert; i++)
        if (para->rgpMsgCert[i] != signer) sk_X509_push(certs, para->rgpMsgCert[i]->x509);
    BIO *in = content_bio(count, data, sizes);
    CMS_ContentInfo *cms = CMS_sign(NULL, NULL, certs, NULL, flags);
    if (cms && (!CMS_add1_signer(cms, signer->x509, signer->key, md, flags) || !CMS_final(cms, in, NULL, flags))) {
        CMS_ContentInfo_free(cms);
        cms = NULL;
    }
    BIO_free(in);
    sk_X509_free(certs);
    return output_cms(cms, out, size);
}

BOOL CryptEncryptMessage(ENCRYPT_PARA *para, uint32_t count, Context **recipients, uint8_t *data, uint32_t length, uint8_t *out, uint32_t *size)
{
    const EVP_CIPHER *cipher = EVP_get_cipherbyobj(OBJ_txt2obj(para->ContentEncryptionAlgorithm.pszObjId, 1));
    if (!cipher) return fail(NTE_BAD_ALGID);
    STACK_OF(X509) *certs = sk_X509_new_null();
    for (uint32_t i = 0; i < count; i++) sk_X509_push(certs, recipients[i]->x509);
    BIO *in = BIO_new_mem_buf(data, (int)length);
    CMS_ContentInfo *cms = CMS_encrypt(certs, in, cipher, CMS_BINARY);
    BIO_free(in);
    sk_X509_free(certs);
    return output_cms(cms, out, size);
}

BOOL CryptAcquireCertificatePrivateKey(Context *c, uint32_t flags, void *para, Provider **prov, uint32_t *keySpec, BOOL *callerFree)
{
    if (!c->key) return fail(CRYPT_E_NO_KEY_PROPERTY);
    *prov = calloc(1, sizeof(Provider));
    EVP_PKEY_up_ref(c->key);
    (*prov)->key = c->key;
    *keySpec = 1;
    if (callerFree) *callerFree = 1;
    return 1;
}

BOOL CryptAcquireContextA(Provider **prov, const char *container, const char *provider, uint32_t type, uint32_t flags)
{
    *prov = (flags & 0x10) ? NULL : calloc(1, sizeof(Provider));
    return 1;
}

BOOL CryptAcquireContextW(Provider **prov, const uint16_t *container, const uint16_t *provider, uint32_t type, uint32_t flags)
{
    return CryptAcquireContextA(prov, NULL, NULL, type, flags);
}

BOOL CryptReleaseContext(Provider *prov, uint32_t flags)
{
    if (prov) { EVP_PKEY_free(prov->key); free(prov); }
    return 1;
}

BOOL CryptCreateHash(Provider *prov, uint32_t algid, void *key, uint32_t flags, Hash **hash)
{
    const EVP_MD *md = algid == 0x8003 ? EVP_md5() : algid == 0x8004 ? EVP_sha1() : algid == 0x800C ? EVP_sha256()
                     : algid == 0x800D ? EVP_sha384() : algid == 0x800E ? EVP_sha512() : NULL;
    if (!md) return fail(NTE_BAD_ALGID);
    *hash = calloc(1, sizeof(Hash));
    (*hash)->type = md;
    (*hash)->prov = prov;
    (*hash)->md = EVP_MD_CTX_new();
    EVP_DigestInit_ex((*hash)->md, md, NULL);
    return 1;
}

BOOL CryptHashData(Hash *hash, const uint8_t *data, uint32_t length, uint32_t flags)
{
    return EVP_DigestUpdate(hash->md, data, length);
}

static void finish(Hash *hash)
{
    if (!hash->done) EVP_DigestFinal_ex(hash->md, hash->value, &hash->length);
    hash->done = 1;
}

BOOL CryptGetHashParam(Hash *hash, uint32_t param, uint8_t *data, uint32_t *size, uint32_t flags)
{
    if (param != 2) return fail(NTE_BAD_TYPE);
    finish(hash);
    return output(hash->value, hash->length, data, size);
}

/* PKCS#1 v1.5 signature of the hash, little-endian as Windows gives it */
BOOL CryptSignHash(Hash *hash, uint32_t keySpec, const void *description, uint32_t flags, uint8_t *signature, uint32_t *size)
{
    if (!hash->prov || !hash->prov->key) return fail(CRYPT_E_NO_KEY_PROPERTY);
    finish(hash);
    EVP_PKEY_CTX *ctx = EVP_PKEY_CTX_new(hash->prov->key, NULL);
    size_t len = 0;
    uint8_t sig[1024];
    BOOL ok = EVP_PKEY_sign_init(ctx) > 0 && EVP_PKEY_CTX_set_rsa_padding(ctx, RSA_PKCS1_PADDING) > 0 &&
              EVP_PKEY_CTX_set_signature_md(ctx, hash->type) > 0 && EVP_PKEY_sign(ctx, NULL, &len, hash->value, hash->length) > 0;
    if (ok && signature) {
        len = sizeof(sig);
        ok = EVP_PKEY_sign(ctx, sig, &len, hash->value, hash->length) > 0;
    }
    EVP_PKEY_CTX_free(ctx);
    if (!ok) { ERR_clear_error(); return fail(NTE_FAIL); }
    uint8_t reversed[1024];
    for (size_t i = 0; i < len; i++) reversed[i] = sig[len - 1 - i];
    return output(reversed, (long)len, signature, size);
}

BOOL CryptDestroyHash(Hash *hash)
{
    EVP_MD_CTX_free(hash->md);
    free(hash);
    return 1;
}
