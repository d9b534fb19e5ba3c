/* Stand-in for the Tallanor cloud storage client's native library (GladClient.dll), built as libGladClient.so.
   The folder named by TALLANOR_STORE plays the cloud; the client counts as running while that folder exists.
   Return codes are the add-in's UploadFileStatus values. */
#include <dirent.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

enum { Success, Uploading, NoClient, UploadFailed, BufferTooSmall };

static const char *store(void)
{
    struct stat st;
    const char *dir = getenv("TALLANOR_STORE");
    return dir && stat(dir, &st) == 0 && S_ISDIR(st.st_mode) ? dir : NULL;
}

static int answer(const char *text, char *link, int *size)
{
    int length = (int)strlen(text);
    if (length + 1 > *size) {
        *size = length + 1;
        return BufferTooSmall;
    }
    memcpy(link, text, length + 1);
    *size = length;
    return Success;
}

/* The id of a stored item, computed from its name (FNV-1a). */
static unsigned long id_of(const char *text)
{
    unsigned long hash = 2166136261u;
    for (; *text; text++)
        hash = ((hash ^ (unsigned char)*text) * 16777619u) & 0xffffffffu;
    return hash;
}

static int copy(const char *from, const char *to)
{
    struct stat st;
    char a[4096], b[4096];
    if (stat(from, &st) != 0)
        return -1;
    if (S_ISDIR(st.st_mode)) {
        DIR *dir = opendir(from);
        struct dirent *entry;
        int result = dir && mkdir(to, 0755) == 0 ? 0 : -1;
        while (result == 0 && (entry = readdir(dir)) != NULL) {
            if (strcmp(entry->d_name, ".") == 0 || strcmp(entry->d_name, "..") == 0)
                continue;
            snprintf(a, sizeof a, "%s/%s", from, entry->d_name);
            snprintf(b, sizeof b, "%s/%s", to, entry->d_name);
            result = copy(a, b);
        }
        if (dir)
            closedir(dir);
        return result;
    }
    FILE *in = fopen(from, "rb"), *out = in ? fopen(to, "wb") : NULL;
    size_t n;
    if (!out) {
        if (in)
            fclose(in);
        return -1;
    }
    while ((n = fread(a, 1, sizeof a, in)) > 0)
        fwrite(a, 1, n, out);
    fclose(in);
    return fclose(out);
}

int GladIsClientRunning(void)
{
    return store() != NULL;
}

/* "#": the client's product name; "@" password "\n" expiration: an upload-request link. */
int GladGenerateFileLink(const char *request, char *link, int *size)
{
    char path[4096], text[256];
    const char *dir = store();
    FILE *f;
    if (!dir)
        return NoClient;
    if (strcmp(request, "#") == 0)
        return answer("Tallanor", link, size);
    if (request[0] != '@')
        return UploadFailed;
    snprintf(path, sizeof path, "%s/request-%08lx", dir, id_of(request));
    if ((f = fopen(path, "w")) == NULL)
        return UploadFailed;
    fputs(request + 1, f);
    fclose(f);
    snprintf(text, sizeof text, "http://cloud.example/upload.dn?id=%08lx", id_of(request));
    return answer(text, link, size);
}

/* A file or folder not yet in the store is copied in (Uploading); asked again, its link (Success). */
int GladUploadFile(const char *file, char *link, int *size)
{
    char path[4096], stored[4096], text[256];
    struct stat st;
    const char *dir = store();
    if (!dir)
        return NoClient;
    /* the add-in reads paths back from file:/// links without their first '/' */
    snprintf(path, sizeof path, "%s%s", file[0] == '/' ? "" : "/", file);
    if (stat(path, &st) != 0)
        return UploadFailed;
    snprintf(stored, sizeof stored, "%s/%08lx", dir, id_of(path));
    if (stat(stored, &st) != 0)
        return copy(path, stored) == 0 ? Uploading : UploadFailed;
    snprintf(text, sizeof text, "http://cloud.example/download.dn?id=%08lx", id_of(path));
    return answer(text, link, size);
}
