/* Stand-in for the RetroBlaster programmer with a cartridge in it.
   It serves the programmer's serial commands on a pseudo-terminal linked at
   LINK, against a 512 KiB flash kept in memory and saved to IMAGE.
   Usage: retroblaster [LINK [IMAGE [ID]]], ID being the flash chip's ID byte in hex. */
#define _GNU_SOURCE
#include <fcntl.h>
#include <signal.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <termios.h>
#include <unistd.h>

#define FLASH 524288

static unsigned char flash[FLASH];
static const char *link_path = "/dev/ttyUSB0";
static const char *image = "flash.bin";
static int master;

static void quit(int sig)
{
    unlink(link_path);
    _exit(sig == 0);
}

static void take(unsigned char *buf, long n)
{
    long got;

    while (n > 0)
    {
        got = read(master, buf, n);
        if (got <= 0)
        {
            perror("read");
            quit(0);
        }
        buf += got;
        n -= got;
    }
}

static int byte(void)
{
    unsigned char c;

    take(&c, 1);
    return c;
}

/* Numbers come as ASCII decimal ended by the letter 'n'. */
static long number(void)
{
    long n = 0;
    int c;

    while ((c = byte()) != 'n')
    {
        n = n * 10 + c - '0';
    }
    return n;
}

static void answer(const void *buf, long n)
{
    if (write(master, buf, n) != n)
    {
        perror("write");
    }
}

static void save(void)
{
    FILE *f = fopen(image, "wb");

    if (f == NULL || fwrite(flash, 1, FLASH, f) != FLASH || fclose(f) != 0)
    {
        perror(image);
    }
}

int main(int argc, char **argv)
{
    static const unsigned char ok = 1;
    unsigned char id = 0xB7;
    struct termios raw;
    struct stat st;
    long n, i, window = 0;
    int cmd, slave;

    if (argc > 1)
    {
        link_path = argv[1];
    }
    if (argc > 2)
    {
        image = argv[2];
    }
    if (argc > 3)
    {
        id = strtol(argv[3], NULL, 16);
    }
    memset(flash, 0xFF, FLASH);

    master = posix_openpt(O_RDWR | O_NOCTTY);
    if (master < 0 || grantpt(master) != 0 || unlockpt(master) != 0)
    {
        perror("pty");
        return 1;
    }
    /* Held open so that the program closing the port does not end it. */
    slave = open(ptsname(master), O_RDWR | O_NOCTTY);
    tcgetattr(slave, &raw);
    cfmakeraw(&raw);
    tcsetattr(slave, TCSANOW, &raw);
    if (lstat(link_path, &st) == 0 && S_ISLNK(st.st_mode))
    {
        unlink(link_path);
    }
    if (symlink(ptsname(master), link_path) != 0)
    {
        perror(link_path);
        return 1;
    }
    signal(SIGINT, quit);
    signal(SIGTERM, quit);
    setvbuf(stdout, NULL, _IOLBF, 0);

    for (;;)
    {
        cmd = byte();
        switch (cmd)
        {
        case 0x00:
            answer("RetroBlaster\r\n", 14);
            printf("device\n");
            break;
        case 0x05:
            printf("select\n");
            break;
        case 0x0e:
            printf("register %02X\n", byte());
            break;
        case 0x64:
        case 0x8c:
            answer(&id, 1);
            printf("id %02X\n", id);
            break;
        case 0x49:
        case 0x8d:
            memset(flash, 0xFF, FLASH);
            save();
            answer(&ok, 1);
            printf("erase\n");
            break;
        case 0x79:
            n = number() * 32768;
            take(flash, n);
            save();
            printf("write %ld\n", n);
            break;
        case 0x56:
            n = number();
            window = n * number();
            printf("window %ld\n", window);
            break;
        case 0x57:
            n = window + number();
            answer(flash + n, 512);
            printf("read %ld\n", n);
            break;
        case 0x8e:
            for (i = 0; i < FLASH; i += 32)
            {
                take(flash + i, 32);
                answer(&ok, 1);
            }
            save();
            printf("write inl %d\n", FLASH);
            break;
        default:
            printf("unknown %02X\n", cmd);
        }
    }
}
