/* Stand-in for secur32.dll (SSPI) on Linux: a plain sign-in check, no NTLM. The client's last token
   carries domain, user and password; the server accepts it when they match a line
   DOMAIN\user:password[:group,...] of the file named by DORVINOR_ACCOUNTS (no DOMAIN\ = empty domain).
   Structures follow the C# declarations; a SecHandle is two pointer-sized fields and the first holds one pointer here. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

int WideCharToMultiByte(uint32_t cp, uint32_t flags, const uint16_t *w, int cw, char *mb, int cb,
	const char *defchar, int *useddef);

typedef struct { int cbBuffer, BufferType; unsigned char *pvBuffer; } SecBuffer;
typedef struct { int ulVersion, cBuffers; SecBuffer *pBuffers; } SecBufferDesc;
typedef struct { void *p; uintptr_t upper; } SecHandle;
typedef struct { uint16_t *User; uint32_t UserLength; uint16_t *Domain; uint32_t DomainLength;
	uint16_t *Password; uint32_t PasswordLength; uint32_t Flags; } SEC_WINNT_AUTH_IDENTITY;
typedef struct { uint32_t fCapabilities; uint16_t wVersion, wRPCID; uint32_t cbMaxToken; uint16_t *Name, *Comment; } SecPkgInfo;
typedef struct { int len; unsigned char tok[]; } CRED;

#define SEC_E_OK 0
#define SEC_I_CONTINUE_NEEDED 0x00090312
#define SEC_E_INVALID_HANDLE ((int)0x80090301)
#define SEC_E_INVALID_TOKEN ((int)0x80090308)
#define SEC_E_LOGON_DENIED ((int)0x8009030C)
#define SEC_E_NO_CREDENTIALS ((int)0x8009030E)
#define SEC_E_BUFFER_TOO_SMALL ((int)0x80090321)
#define MAX_TOKEN 12000

static CRED server_cred;

int QuerySecurityPackageInfo(const uint16_t *name, SecPkgInfo **pp)
{
	SecPkgInfo *i = calloc(1, sizeof *i);
	if (!i) return (int)0x80090300; /* SEC_E_INSUFFICIENT_MEMORY */
	i->wVersion = 1, i->wRPCID = 10, i->cbMaxToken = MAX_TOKEN;
	*pp = i;
	return SEC_E_OK;
}

int FreeContextBuffer(void *p) { free(p); return SEC_E_OK; }

/* Outbound credentials keep the client's final token "A" domain \0 user \0 password \0 (UTF-8). */
int AcquireCredentialsHandle(void *principal, const uint16_t *package, int use, void *logon,
	const SEC_WINNT_AUTH_IDENTITY *id, void *fn, void *arg, SecHandle *cred, void *expiry)
{
	CRED *c;
	int n = 1;
	if (!(use & 2)) { cred->p = &server_cred; return SEC_E_OK; }
	if (!id || !(c = malloc(sizeof *c + 3 * (id->UserLength + id->DomainLength + id->PasswordLength) + 4)))
		return SEC_E_NO_CREDENTIALS;
	c->tok[0] = 'A';
	n += WideCharToMultiByte(65001, 0, id->Domain, id->DomainLength, (char *)c->tok + n, 3 * id->DomainLength, 0, 0);
	c->tok[n++] = 0;
	n += WideCharToMultiByte(65001, 0, id->User, id->UserLength, (char *)c->tok + n, 3 * id->UserLength, 0, 0);
	c->tok[n++] = 0;
	n += WideCharToMultiByte(65001, 0, id->Password, id->PasswordLength, (char *)c->tok + n, 3 * id->PasswordLength, 0, 0);
	c->tok[n++] = 0;
	c->len = n;
	cred->p = c;
	return SEC_E_OK;
}

int FreeCredentialsHandle(SecHandle *cred)
{
	if (cred->p != &server_cred) free(cred->p);
	return SEC_E_OK;
}

int DeleteSecurityContext(SecHandle *ctx) { return SEC_E_OK; }

static int reply(SecBufferDesc *out, const void *tok, int len, int ret)
{
	if (out->pBuffers->cbBuffer < len) return SEC_E_BUFFER_TOO_SMALL;
	memcpy(out->pBuffers->pvBuffer, tok, len);
	out->pBuffers->cbBuffer = len;
	return ret;
}

/* Client: negotiate "N" first, then the credential token once the challenge "C" has come back. */
int InitializeSecurityContext(SecHandle *cred, SecHandle *ctx, void *target, int req, int r1, int rep,
	SecBufferDesc *in, int r2, SecHandle *newctx, SecBufferDesc *out, void *attr, void *expiry)
{
	CRED *c = cred ? cred->p : NULL;
	if (!c || c == &server_cred) return SEC_E_INVALID_HANDLE;
	newctx->p = c;
	if (!ctx) return reply(out, "N", 1, SEC_I_CONTINUE_NEEDED);
	if (!in || in->pBuffers->cbBuffer < 1 || in->pBuffers->pvBuffer[0] != 'C') return SEC_E_INVALID_TOKEN;
	return reply(out, c->tok, c->len, SEC_E_OK);
}

static int known(const char *dom, const char *user, const char *pass)
{
	const char *fn = getenv("DORVINOR_ACCOUNTS");
	char l[4096], *c, *u, *d;
	int ok = 0;
	FILE *f = fn ? fopen(fn, "r") : NULL;
	while (f && !ok && fgets(l, sizeof l, f)) {
		l[strcspn(l, "\r\n")] = 0;
		if (!(c = strchr(l, ':'))) continue;
		*c++ = 0;
		c[strcspn(c, ":")] = 0;
		d = "";
		if ((u = strchr(l, '\\'))) *u++ = 0, d = l;
		else u = l;
		ok = !strcasecmp(d, dom) && !strcasecmp(u, user) && !strcmp(c, pass);
	}
	if (f) fclose(f);
	return ok;
}

/* Server: answers "N" with the challenge "C"; the credential token succeeds or is denied. */
int AcceptSecurityContext(SecHandle *cred, SecHandle *ctx, SecBufferDesc *in, int req, int rep,
	SecHandle *newctx, SecBufferDesc *out, void *attr, void *expiry)
{
	SecBuffer *b = in ? in->pBuffers : NULL;
	const char *t;
	int n;
	if (!cred || cred->p != &server_cred) return SEC_E_INVALID_HANDLE;
	if (!b || (n = b->cbBuffer) < 1) return SEC_E_INVALID_TOKEN;
	t = (const char *)b->pvBuffer;
	newctx->p = &server_cred;
	if (t[0] == 'N' && !ctx) return reply(out, "C", 1, SEC_I_CONTINUE_NEEDED);
	if (t[0] != 'A' || !ctx || t[n - 1] || memchr(t + 1, 0, n - 1) == t + n - 1) return SEC_E_INVALID_TOKEN;
	{
		const char *user = t + strlen(t) + 1, *pass = user + strlen(user) + 1;
		if (pass >= t + n) return SEC_E_INVALID_TOKEN;
		out->pBuffers->cbBuffer = 0;
		return known(t + 1, user, pass) ? SEC_E_OK : SEC_E_LOGON_DENIED;
	}
}
