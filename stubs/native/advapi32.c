/* Stand-in for advapi32.dll on Linux: the CryptoAPI calls the storage code makes, done on OpenSSL's
   libcrypto and byte-compatible with CryptoAPI (key BLOBs, little-endian RSA output, CryptDeriveKey).
   Key containers are kept in process memory: the code only asks whether one exists and creates it. */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <pthread.h>
#include <openssl/evp.h>
#include <openssl/rsa.h>
#include <openssl/param_build.h>

typedef uint32_t DWORD;
void SetLastError(DWORD e);
#define FAIL(e) return SetLastError(e), 0
#define ERROR_MORE_DATA 234u
#define NTE_BAD_HASH_STATE 0x8009000Cu
#define NTE_BAD_KEY 0x80090003u
#define NTE_BAD_LEN 0x80090004u
#define NTE_BAD_DATA 0x80090005u
#define NTE_BAD_ALGID 0x80090008u
#define NTE_BAD_TYPE 0x8009000Au
#define NTE_EXISTS 0x8009000Fu
#define NTE_BAD_KEYSET 0x80090016u
#define NTE_FAIL 0x80090020u
#define CALG_RSA_KEYX 0xA400u

typedef struct cont { struct cont *next; DWORD machine; char name[]; } CONT;
typedef struct { EVP_PKEY *pk; const EVP_CIPHER *c; int kl, bl; unsigned char k[40], iv[16], cur[16]; } KEY;
typedef struct { EVP_MD_CTX *md; int done; unsigned char v[20]; } HASH;

static CONT *conts;
static pthread_mutex_t mu = PTHREAD_MUTEX_INITIALIZER;

static void w32(unsigned char *p, DWORD v) { for (int i = 0; i < 4; i++) p[i] = v >> 8 * i; }
static DWORD r32(const unsigned char *p) { return p[0] | p[1] << 8 | p[2] << 16 | (DWORD)p[3] << 24; }

/* CRYPT_NEWKEYSET (8) creates the named container, else it must exist; CRYPT_MACHINE_KEYSET (32) is a
   separate name space. The provider handle is the container. */
int CryptAcquireContext(CONT **ph, const char *name, const char *prov, DWORD type, DWORD flags)
{
	CONT **c;
	DWORD m = flags & 32, err = 0;
	if (!name) name = "";
	pthread_mutex_lock(&mu);
	for (c = &conts; *c && ((*c)->machine != m || strcmp((*c)->name, name)); c = &(*c)->next);
	if (!(flags & 8)) err = *c ? 0 : NTE_BAD_KEYSET;
	else if (*c) err = NTE_EXISTS;
	else if ((*c = calloc(1, sizeof **c + strlen(name) + 1))) (*c)->machine = m, strcpy((*c)->name, name);
	else err = NTE_FAIL;
	if (!err) *ph = *c;
	pthread_mutex_unlock(&mu);
	if (err) FAIL(err);
	return 1;
}

int CryptReleaseContext(CONT *h, DWORD flags) { return h != NULL; }

/* AT_KEYEXCHANGE: an RSA pair, bit length from the upper 16 flag bits, 1024 by default. */
int CryptGenKey(CONT *h, DWORD alg, DWORD flags, KEY **ph)
{
	KEY *k;
	if (alg != 1 && alg != CALG_RSA_KEYX) FAIL(NTE_BAD_ALGID);
	if (!(k = calloc(1, sizeof *k))) FAIL(NTE_FAIL);
	if (!(k->pk = EVP_PKEY_Q_keygen(NULL, NULL, "RSA", (size_t)(flags >> 16 ? flags >> 16 : 1024)))) {
		free(k);
		FAIL(NTE_FAIL);
	}
	*ph = k;
	return 1;
}

int CryptDestroyKey(KEY *k)
{
	if (!k) FAIL(NTE_BAD_KEY);
	EVP_PKEY_free(k->pk);
	free(k);
	return 1;
}

/* PUBLICKEYBLOB (6): BLOBHEADER, RSAPUBKEY 'RSA1', modulus. PRIVATEKEYBLOB (7): 'RSA2' and modulus,
   prime1, prime2, exponent1, exponent2, coefficient, privateExponent. All numbers little-endian. */
static const char *const rsan[] = { "n", "rsa-factor1", "rsa-factor2", "rsa-exponent1", "rsa-exponent2",
	"rsa-coefficient1", "d" };

int CryptExportKey(KEY *k, void *exp, DWORD type, DWORD flags, unsigned char *p, DWORD *len)
{
	BIGNUM *b = NULL;
	int bits, n, i, ok = 1;
	DWORD need;
	if (!k || !k->pk) FAIL(NTE_BAD_KEY);
	if (type != 6 && type != 7) FAIL(NTE_BAD_TYPE);
	bits = EVP_PKEY_get_bits(k->pk), n = bits / 8;
	need = 20 + (type == 6 ? n : n * 9 / 2);
	if (p && *len < need) { *len = need; FAIL(ERROR_MORE_DATA); }
	*len = need;
	if (!p) return 1;
	p[0] = type, p[1] = 2, p[2] = p[3] = 0;
	w32(p + 4, CALG_RSA_KEYX);
	w32(p + 8, type == 6 ? 0x31415352 : 0x32415352);
	w32(p + 12, bits);
	ok = EVP_PKEY_get_bn_param(k->pk, "e", &b);
	w32(p + 16, ok ? BN_get_word(b) : 0);
	p += 20;
	for (i = 0; ok && i < (type == 6 ? 1 : 7); p += i == 0 || i == 6 ? n : n / 2, i++) {
		BN_free(b), b = NULL;
		ok = EVP_PKEY_get_bn_param(k->pk, rsan[i], &b) && BN_bn2lebinpad(b, p, i == 0 || i == 6 ? n : n / 2) > 0;
	}
	BN_free(b);
	if (!ok) FAIL(NTE_BAD_KEY);
	return 1;
}

/* A PUBLICKEYBLOB only, which is what the code imports. */
int CryptImportKey(CONT *h, const unsigned char *p, DWORD len, KEY *pub, DWORD flags, KEY **ph)
{
	OSSL_PARAM_BLD *bld;
	OSSL_PARAM *prm = NULL;
	EVP_PKEY_CTX *c;
	BIGNUM *n, *e;
	KEY *k;
	if (len < 20 || p[0] != 6 || r32(p + 8) != 0x31415352 || len < 20 + r32(p + 12) / 8) FAIL(NTE_BAD_DATA);
	if (!(k = calloc(1, sizeof *k))) FAIL(NTE_FAIL);
	n = BN_lebin2bn(p + 20, r32(p + 12) / 8, NULL), e = BN_new();
	bld = OSSL_PARAM_BLD_new();
	c = EVP_PKEY_CTX_new_from_name(NULL, "RSA", NULL);
	if (!(e && BN_set_word(e, r32(p + 16)) && bld && OSSL_PARAM_BLD_push_BN(bld, "n", n)
		&& OSSL_PARAM_BLD_push_BN(bld, "e", e) && (prm = OSSL_PARAM_BLD_to_param(bld)) && c
		&& EVP_PKEY_fromdata_init(c) > 0 && EVP_PKEY_fromdata(c, &k->pk, EVP_PKEY_PUBLIC_KEY, prm) > 0))
		EVP_PKEY_free(k->pk), k->pk = NULL;
	EVP_PKEY_CTX_free(c), OSSL_PARAM_free(prm), OSSL_PARAM_BLD_free(bld), BN_free(n), BN_free(e);
	if (!k->pk) { free(k); FAIL(NTE_BAD_DATA); }
	*ph = k;
	return 1;
}

int CryptGetKeyParam(KEY *k, DWORD param, unsigned char *p, DWORD *len, DWORD flags)
{
	DWORD v;
	if (!k) FAIL(NTE_BAD_KEY);
	if (param != 8) FAIL(NTE_BAD_TYPE); /* KP_BLOCKLEN, in bits */
	v = k->pk ? (DWORD)EVP_PKEY_get_bits(k->pk) : (DWORD)k->bl * 8;
	if (p && *len < 4) { *len = 4; FAIL(ERROR_MORE_DATA); }
	*len = 4;
	if (p) memcpy(p, &v, 4);
	return 1;
}

int CryptSetKeyParam(KEY *k, DWORD param, const unsigned char *p, DWORD flags)
{
	if (!k || k->pk) FAIL(NTE_BAD_KEY);
	if (param != 1) FAIL(NTE_BAD_TYPE); /* KP_IV */
	memcpy(k->iv, p, k->bl);
	memcpy(k->cur, p, k->bl);
	return 1;
}

int CryptCreateHash(CONT *h, DWORD alg, KEY *key, DWORD flags, HASH **ph)
{
	HASH *s;
	if (alg != 0x8004) FAIL(NTE_BAD_ALGID); /* CALG_SHA1 */
	if (!(s = calloc(1, sizeof *s)) || !(s->md = EVP_MD_CTX_new()) || !EVP_DigestInit_ex(s->md, EVP_sha1(), NULL)) {
		if (s) EVP_MD_CTX_free(s->md);
		free(s);
		FAIL(NTE_FAIL);
	}
	*ph = s;
	return 1;
}

int CryptHashData(HASH *s, const unsigned char *p, DWORD len, DWORD flags)
{
	if (s->done) FAIL(NTE_BAD_HASH_STATE);
	return EVP_DigestUpdate(s->md, p, len);
}

int CryptDestroyHash(HASH *s)
{
	EVP_MD_CTX_free(s->md);
	free(s);
	return 1;
}

/* Key bytes come from the SHA-1 value; a key longer than the hash takes them from
   SHA1(0x36-buffer XOR hash) || SHA1(0x5C-buffer XOR hash), 64-byte buffers. */
int CryptDeriveKey(CONT *h, DWORD alg, HASH *s, DWORD flags, KEY **ph)
{
	const EVP_CIPHER *c = alg == 0x6603 ? EVP_des_ede3_cbc() : alg == 0x6610 ? EVP_aes_256_cbc() : NULL;
	unsigned char b[64];
	KEY *k;
	int i, j;
	if (!c) FAIL(NTE_BAD_ALGID);
	if (!(k = calloc(1, sizeof *k))) FAIL(NTE_FAIL);
	if (!s->done) EVP_DigestFinal_ex(s->md, s->v, NULL), s->done = 1;
	k->c = c, k->kl = EVP_CIPHER_get_key_length(c), k->bl = EVP_CIPHER_get_block_size(c);
	for (j = 0; j < 2; j++) {
		memset(b, j ? 0x5C : 0x36, 64);
		for (i = 0; i < 20; i++) b[i] ^= s->v[i];
		EVP_Digest(b, 64, k->k + 20 * j, NULL, EVP_sha1(), NULL);
	}
	if (k->kl <= 20) memcpy(k->k, s->v, k->kl);
	*ph = k;
	return 1;
}

/* RSA: PKCS#1 v1.5, output reversed to little-endian. Block ciphers: CBC from the current IV, PKCS#7
   padding on the final call, after which the key starts again from the IV set with KP_IV. */
int CryptEncrypt(KEY *k, HASH *hh, int final, DWORD flags, unsigned char *p, DWORD *len, DWORD buflen)
{
	DWORD out;
	size_t o;
	int ok, a = 0, b = 0;
	if (!k) FAIL(NTE_BAD_KEY);
	if (k->pk) out = EVP_PKEY_get_size(k->pk);
	else if (final) out = (*len / k->bl + 1) * k->bl;
	else if (*len % k->bl) FAIL(NTE_BAD_DATA);
	else out = *len;
	if (!p) { *len = out; return 1; }
	if (buflen < out) { *len = out; FAIL(ERROR_MORE_DATA); }
	if (k->pk) {
		EVP_PKEY_CTX *c = EVP_PKEY_CTX_new(k->pk, NULL);
		unsigned char *t = malloc(o = out);
		ok = c && t && EVP_PKEY_encrypt_init(c) > 0 && EVP_PKEY_CTX_set_rsa_padding(c, RSA_PKCS1_PADDING) > 0
			&& EVP_PKEY_encrypt(c, t, &o, p, *len) > 0;
		for (a = 0; ok && a < (int)o; a++) p[a] = t[o - 1 - a];
		EVP_PKEY_CTX_free(c), free(t);
		if (!ok) FAIL(NTE_BAD_LEN);
	} else {
		EVP_CIPHER_CTX *c = EVP_CIPHER_CTX_new();
		ok = c && EVP_EncryptInit_ex(c, k->c, NULL, k->k, k->cur) && EVP_CIPHER_CTX_set_padding(c, final)
			&& EVP_EncryptUpdate(c, p, &a, p, *len) && EVP_EncryptFinal_ex(c, p + a, &b);
		EVP_CIPHER_CTX_free(c);
		if (!ok) FAIL(NTE_FAIL);
		memcpy(k->cur, final || !out ? k->iv : p + out - k->bl, k->bl);
	}
	*len = out;
	return 1;
}
