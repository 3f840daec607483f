/* Stand-in for Windows' kernel32 profile calls, for running Program.cs under Mono off Windows:
   GetPrivateProfileString and WritePrivateProfileString on a Settings.ini, and nothing else.
   Built into libkernel32.so beside the exe by src/SideBarIniProcessor.csproj. */
#include <ctype.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

/* Backslashes in the file name are folder separators, as on Windows. */
static FILE *open_ini(const char *file, const char *mode)
{
	char *path = strdup(file), *c;
	for (c = path; *c; c++)
		if (*c == '\\')
			*c = '/';
	FILE *f = fopen(path, mode);
	free(path);
	return f;
}

static char *trim(char *s)
{
	char *end = s + strlen(s);
	while (isspace((unsigned char)*s))
		s++;
	while (end > s && isspace((unsigned char)end[-1]))
		*--end = 0;
	return s;
}

/* Whether the text from start to end, trimmed, is name in any case. */
static int name_is(const char *start, const char *end, const char *name)
{
	while (start < end && isspace((unsigned char)*start))
		start++;
	while (end > start && isspace((unsigned char)end[-1]))
		end--;
	return strlen(name) == (size_t)(end - start) && strncasecmp(start, name, end - start) == 0;
}

static int header_is(const char *line, const char *section)
{
	const char *close = strchr(line, ']');
	return name_is(line + 1, close ? close : line + strlen(line), section);
}

static int key_is(const char *line, const char *key)
{
	const char *eq = strchr(line, '=');
	return eq && name_is(line, eq, key);
}

int GetPrivateProfileString(const char *section, const char *key, const char *def, char *buffer, int size, const char *file)
{
	FILE *in = open_ini(file, "r");
	char *raw = NULL, *line, *val;
	size_t cap = 0, len;
	int in_section = 0;
	snprintf(buffer, size, "%s", def ? def : "");
	while (in && getline(&raw, &cap, in) >= 0)
	{
		line = trim(raw);
		if (*line == '[')
			in_section = header_is(line, section);
		else if (in_section && key_is(line, key))
		{
			val = trim(strchr(line, '=') + 1);
			len = strlen(val);
			/* Quotes around a value are dropped, as Windows does. */
			if (len >= 2 && (*val == '"' || *val == '\'') && val[len - 1] == *val)
			{
				val[len - 1] = 0;
				val++;
			}
			snprintf(buffer, size, "%s", val);
			break;
		}
	}
	if (in)
		fclose(in);
	free(raw);
	return strlen(buffer);
}

/* Sets key=val, adding the section or the key where missing; a null val deletes the key,
   a null key deletes the whole section. */
long WritePrivateProfileString(const char *section, const char *key, const char *val, const char *file)
{
	FILE *in = open_ini(file, "r"), *out;
	char *raw = NULL, *line, *text = NULL;
	size_t cap = 0, size = 0;
	int in_section = 0, done = !val;
	FILE *mem = open_memstream(&text, &size);
	while (in && getline(&raw, &cap, in) >= 0)
	{
		line = trim(raw);
		if (*line == '[')
		{
			if (in_section && !done)
				done = fprintf(mem, "%s=%s\r\n", key, val);
			in_section = header_is(line, section);
		}
		if (in_section && (!key || key_is(line, key)))
		{
			if (!done)
				done = fprintf(mem, "%s=%s\r\n", key, val);
			continue;
		}
		fprintf(mem, "%s\r\n", raw);
	}
	if (!done && !in_section)
		fprintf(mem, "[%s]\r\n", section);
	if (!done)
		fprintf(mem, "%s=%s\r\n", key, val);
	fclose(mem);
	if (in)
		fclose(in);
	out = open_ini(file, "w");
	fputs(text, out);
	fclose(out);
	free(text);
	free(raw);
	return 1;
}
