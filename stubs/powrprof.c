/* Stand-in for the Windows DLL powrprof.dll on Linux: the power state checks that Interop calls,
   answered from the sleep states the kernel lists in /sys/power/state. */
#include <stdio.h>
#include <string.h>

static unsigned char power_state_listed(const char *state)
{
	char line[256] = "";
	char *word;
	FILE *file = fopen("/sys/power/state", "r");

	if (file == NULL)
		return 0;
	if (fgets(line, sizeof(line), file) == NULL)
		line[0] = '\0';
	fclose(file);

	for (word = strtok(line, " \n"); word != NULL; word = strtok(NULL, " \n"))
		if (strcmp(word, state) == 0)
			return 1;
	return 0;
}

unsigned char IsPwrSuspendAllowed(void)
{
	return power_state_listed("mem");
}

unsigned char IsPwrHibernateAllowed(void)
{
	return power_state_listed("disk");
}
