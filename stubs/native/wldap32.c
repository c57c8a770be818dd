/* Stand-in for wldap32.dll on Linux: everything the C# code imports is taken from libldap/liblber
   (found through this library's dependencies) except what follows, which libldap lacks or reads
   differently. wldap32.map gives these their own symbol version so that libldap keeps its own. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdint.h>
#include <stdio.h>
#include <strings.h>
#include <ldap.h>

#define LDAP_OPT_SSL 0x0A

LDAP *ldap_sslinit(const char *host, int port, int secure)
{
	char url[1024];
	LDAP *ld = NULL;
	snprintf(url, sizeof url, "%s://%s:%d", secure ? "ldaps" : "ldap", host, port);
	if (ldap_initialize(&ld, url) != LDAP_SUCCESS) return NULL;
	/* Wait on through signals (Mono's own, a child's exit): libldap otherwise drops the connection. */
	ldap_set_option(ld, LDAP_OPT_RESTART, LDAP_OPT_ON);
	return ld;
}

/* libldap asserts on a missing result (a search that failed leaves none); wldap32 answers NULL. */
LDAPMessage *ldap_first_entry(LDAP *ld, LDAPMessage *res)
{
	return res ? ((LDAPMessage *(*)(LDAP *, LDAPMessage *))dlsym(RTLD_NEXT, "ldap_first_entry"))(ld, res) : NULL;
}

static int real_get(LDAP *ld, int opt, void *out)
{
	return ((int (*)(LDAP *, int, void *))dlsym(RTLD_NEXT, "ldap_get_option"))(ld, opt, out);
}

static int is_ssl(LDAP *ld)
{
	char *uri = NULL;
	int ssl = real_get(ld, LDAP_OPT_URI, &uri) == LDAP_OPT_SUCCESS && uri && !strncasecmp(uri, "ldaps:", 6);
	ldap_memfree(uri);
	return ssl;
}

int ldap_get_option(LDAP *ld, int opt, void *out)
{
	if (opt != LDAP_OPT_SSL) return real_get(ld, opt, out);
	*(intptr_t *)out = is_ssl(ld);
	return LDAP_SUCCESS;
}

/* Windows passes a pointer to a ULONG for on/off options, OpenLDAP a null or non-null pointer.
   SSL is fixed by ldap_sslinit: asking for the state it already has succeeds. */
int ldap_set_option(LDAP *ld, int opt, const void *val)
{
	if (opt == LDAP_OPT_SSL) return (val && *(const int *)val) == is_ssl(ld) ? LDAP_SUCCESS : LDAP_NOT_SUPPORTED;
	if (opt == LDAP_OPT_REFERRALS) val = val && *(const int *)val ? LDAP_OPT_ON : LDAP_OPT_OFF;
	return ((int (*)(LDAP *, int, const void *))dlsym(RTLD_NEXT, "ldap_set_option"))(ld, opt, val);
}
