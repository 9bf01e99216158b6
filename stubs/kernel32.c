/* Stand-in for the job-object calls of Windows' kernel32 that src/CoreHost.cs makes, for Linux.
   A job holds a pipe; a watcher forked at assignment reads it until EOF (the handle closed or its
   holder dead), then, where the flags hold kill on job close, kills the job's processes and theirs. */
#define _GNU_SOURCE
#include <dirent.h>
#include <errno.h>
#include <fcntl.h>
#include <signal.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define KILL_ON_JOB_CLOSE 0x2000
#define MAX_PIDS 4096

struct basic_limit
{
    long long process_time, job_time;
    unsigned flags;
    size_t minimum, maximum;
    unsigned active;
    size_t affinity;
    unsigned priority, scheduling;
};

struct extended_limit
{
    struct basic_limit basic;
    unsigned long long io[6];
    size_t memory[4];
};

struct job
{
    int pipe[2];
    unsigned flags;
};

/* The parent of a living process, or -1 where it is gone or a zombie. */
static int parent_of(int pid)
{
    char line[512], state;
    int parent = -1;
    snprintf(line, sizeof line, "/proc/%d/stat", pid);
    FILE *file = fopen(line, "r");
    if (file == NULL)
    {
        return -1;
    }
    char *end = fgets(line, sizeof line, file) ? strrchr(line, ')') : NULL;
    fclose(file);
    if (end == NULL || sscanf(end + 1, " %c %d", &state, &parent) != 2 || state == 'Z')
    {
        return -1;
    }
    return parent;
}

static int contains(const int *pids, int count, int pid)
{
    for (int i = 0; i < count; i++)
    {
        if (pids[i] == pid)
        {
            return 1;
        }
    }
    return 0;
}

/* Adds each living process whose parent is listed, until a pass over /proc finds no more. */
static int add_descendants(int *pids, int count)
{
    int before = 0;
    while (before != count)
    {
        before = count;
        DIR *proc = opendir("/proc");
        struct dirent *entry;
        while (proc != NULL && count < MAX_PIDS && (entry = readdir(proc)) != NULL)
        {
            int pid = atoi(entry->d_name);
            if (pid > 0 && !contains(pids, count, pid) && contains(pids, count, parent_of(pid)))
            {
                pids[count++] = pid;
            }
        }
        if (proc != NULL)
        {
            closedir(proc);
        }
    }
    return count;
}

void *CreateJobObject(void *attributes, const unsigned short *name)
{
    struct job *job = calloc(1, sizeof *job);
    if (job != NULL && pipe2(job->pipe, O_CLOEXEC) != 0)
    {
        free(job);
        job = NULL;
    }
    return job;
}

int SetInformationJobObject(struct job *job, int infoClass, const struct extended_limit *info, unsigned length)
{
    if (infoClass != 9 || length != sizeof *info)
    {
        return 0;
    }
    job->flags = info->basic.flags;
    return 1;
}

/* A .NET process handle is no process id here, so the job takes this process's living children. */
int AssignProcessToJobObject(struct job *job, void *process)
{
    int pids[MAX_PIDS];
    pids[0] = getpid();
    int count = add_descendants(pids, 1);
    if (count == 1 || (job->flags & KILL_ON_JOB_CLOSE) == 0)
    {
        return 1;
    }
    pid_t watcher = fork();
    if (watcher == 0)
    {
        char byte;
        close(job->pipe[1]);
        while (read(job->pipe[0], &byte, 1) < 0 && errno == EINTR)
        {
        }
        pids[0] = pids[--count];
        count = add_descendants(pids, count);
        for (int i = 0; i < count; i++)
        {
            kill(pids[i], SIGKILL);
        }
        _exit(0);
    }
    return watcher > 0;
}

int CloseHandle(struct job *job)
{
    close(job->pipe[0]);
    close(job->pipe[1]);
    free(job);
    return 1;
}
