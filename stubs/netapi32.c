/* Stand-in for the Windows DLL netapi32.dll on Linux: NetGetJoinInformation reports the machine's
   NIS domain (getdomainname) as the joined domain, or a workgroup named WORKGROUP when none is set. */
#define _DEFAULT_SOURCE
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

enum { NetSetupWorkgroupName = 2, NetSetupDomainName = 3 };

int NetGetJoinInformation(const uint16_t *server, uint16_t **name, int *type)
{
	char domain[256] = "";
	const char *joined = domain;
	size_t i, length;

	(void)server;
	if (getdomainname(domain, sizeof(domain) - 1) != 0 || domain[0] == '\0' || strcmp(domain, "(none)") == 0)
	{
		joined = "WORKGROUP";
		*type = NetSetupWorkgroupName;
	}
	else
		*type = NetSetupDomainName;

	/* the name is handed back as UTF-16, as Windows does */
	length = strlen(joined);
	*name = malloc((length + 1) * sizeof(uint16_t));
	if (*name == NULL)
		return 8; /* ERROR_NOT_ENOUGH_MEMORY */
	for (i = 0; i <= length; i++)
		(*name)[i] = (unsigned char)joined[i];
	return 0;
}

int NetApiBufferFree(void *buffer)
{
	free(buffer);
	return 0;
}
