/* A stand-in for the part of the Windows desktop API (user32, shell32, kernel32) that the tray icon in
   src/Fennevo.Tray.cs calls, with the terminal as the desktop; it is not Windows. What Windows would
   show is printed; what the user does is read from standard input, a line each, while the program
   waits for a message: doubleclick, rightclick, menukey, explorer or logoff (README.md). */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef intptr_t (*WndProc)(intptr_t hwnd, uint32_t msg, intptr_t w, intptr_t l);

/* The layouts of WindowClass, Point, Msg and Notify as the .cs declares them. */
typedef struct {
    uint32_t size, style;
    WndProc proc;
    int32_t clsExtra, wndExtra;
    intptr_t instance, icon, cursor, background;
    const uint16_t *menu, *name;
    intptr_t smallIcon;
} WindowClass;
typedef struct { int32_t x, y; } Point;
typedef struct {
    intptr_t hwnd;
    uint32_t message;
    uintptr_t w;
    intptr_t l;
    uint32_t time;
    Point pt;
    uint32_t extra;
} Msg;
typedef struct {
    uint32_t size;
    intptr_t hwnd;
    uint32_t id, flags, callback;
    intptr_t icon;
    uint16_t tip[128];
    uint32_t state, stateMask;
    uint16_t info[256];
    uint32_t version;
    uint16_t title[64];
    uint32_t infoFlags;
    uint8_t guid[16];
    intptr_t balloonIcon;
} Notify;

static intptr_t handles = 0x100; /* the last handle given out */
static WndProc proc;             /* the window procedure of the class */
static intptr_t window;          /* the window, 0 once it is destroyed */
static Msg queue[64];
static int queued, quit;
static Notify tray;              /* the icon in the tray, while there is one */
static int inTray;
static char names[64][256];      /* registered names, from 0xC000 up */
static int registered;
static struct { uint32_t flags; uintptr_t id; char text[256]; } items[16]; /* the open menu */
static int menuItems;

/* Writes the UTF-16 string s into out, n bytes, as UTF-8. */
static char *utf8(const uint16_t *s, char *out, size_t n)
{
    static const unsigned char lead[] = {0, 0xC0, 0xE0, 0xF0};
    size_t i = 0;
    for (; s && *s && i + 5 < n; s++) {
        uint32_t c = *s;
        if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000)
            c = 0x10000 + (c - 0xD800) * 0x400 + (*++s - 0xDC00);
        int k = c < 0x80 ? 0 : c < 0x800 ? 1 : c < 0x10000 ? 2 : 3;
        out[i++] = lead[k] | c >> 6 * k;
        while (k--) out[i++] = 0x80 | (c >> 6 * k & 0x3F);
    }
    out[i] = 0;
    return out;
}

static void say(const char *text)
{
    puts(text);
    fflush(stdout);
}

/* Reads the user's next line; 0 at the end of input. */
static int user(char *line, int n)
{
    if (!fgets(line, n, stdin)) return 0;
    line[strcspn(line, "\r\n")] = 0;
    return 1;
}

static uint32_t message(const char *name)
{
    int i = 0;
    while (i < registered && strcasecmp(names[i], name)) i++;
    if (i == 64) return 0;
    if (i == registered) strcpy(names[registered++], name);
    return 0xC000 + i;
}

int RegisterApplicationRestart(const uint16_t *args, uint32_t flags)
{
    char text[1024];
    printf("restart registered: arguments \"%s\", flags %u\n", utf8(args, text, sizeof text), flags);
    fflush(stdout);
    return 0; /* S_OK */
}

intptr_t GetModuleHandle(const uint16_t *name) { return 0x400000; }

uint16_t RegisterClassEx(const WindowClass *wc)
{
    char name[256];
    proc = wc->proc;
    return message(utf8(wc->name, name, sizeof name)); /* classes and messages share the atoms */
}

intptr_t CreateWindowEx(uint32_t ex, const uint16_t *cls, const uint16_t *title, uint32_t style,
    int x, int y, int width, int height, intptr_t parent, intptr_t menu, intptr_t instance, intptr_t param)
{
    return window = proc ? ++handles : 0;
}

intptr_t DefWindowProc(intptr_t hwnd, uint32_t msg, intptr_t w, intptr_t l) { return 0; }

int PostMessage(intptr_t hwnd, uint32_t msg, intptr_t w, intptr_t l)
{
    if (queued == 64) return 0;
    queue[queued++] = (Msg){hwnd, msg, w, l};
    return 1;
}

void PostQuitMessage(int code) { quit = 1; }

/* With nothing queued, waits for the user's next line and does what it says. */
int GetMessage(Msg *msg, intptr_t hwnd, uint32_t min, uint32_t max)
{
    char line[256];
    while (!queued) {
        if (quit) return 0;
        if (!user(line, sizeof line)) strcpy(line, "logoff");
        uint32_t mouse = !strcmp(line, "doubleclick") ? 0x203 : !strcmp(line, "rightclick") ? 0x205
            : !strcmp(line, "menukey") ? 0x7B : 0;
        if (mouse && !inTray) say("no icon in the tray: the click reaches nothing");
        else if (mouse) PostMessage(tray.hwnd, tray.callback, tray.id, mouse);
        else if (!strcmp(line, "explorer")) {
            inTray = 0;
            say("Explorer restarts: every icon is gone");
            PostMessage(window, message("TaskbarCreated"), 0, 0);
        } else if (!strcmp(line, "logoff")) {
            intptr_t answer = proc(window, 0x11, 0, 0); /* WM_QUERYENDSESSION */
            printf("session ending: the window answers %ld\n", (long)answer);
            fflush(stdout);
            if (answer) proc(window, 0x16, 1, 0); /* WM_ENDSESSION */
        } else say("type doubleclick, rightclick, menukey, explorer or logoff");
    }
    *msg = queue[0];
    memmove(queue, queue + 1, --queued * sizeof *queue);
    return 1;
}

int TranslateMessage(const Msg *msg) { return 0; }

intptr_t DispatchMessage(const Msg *msg)
{
    return window && msg->hwnd == window ? proc(msg->hwnd, msg->message, msg->w, msg->l) : 0;
}

int DestroyWindow(intptr_t hwnd)
{
    if (!window || hwnd != window) return 0;
    proc(hwnd, 0x0002, 0, 0); /* WM_DESTROY */
    window = 0;
    return 1;
}

/* With LR_LOADFROMFILE (0x10), an IMAGE_ICON (1) file that starts as an .ico does: 0, type 1, a count. */
intptr_t LoadImage(intptr_t instance, const uint16_t *name, uint32_t type, int x, int y, uint32_t flags)
{
    char path[4096];
    uint16_t head[3] = {1};
    FILE *file = flags & 0x10 ? fopen(utf8(name, path, sizeof path), "rb") : NULL;
    size_t read = file ? fread(head, 2, 3, file) : 0;
    if (file) fclose(file);
    return type == 1 && read == 3 && !head[0] && head[1] == 1 && head[2] ? ++handles : 0;
}

int DestroyIcon(intptr_t icon) { return 1; }

uint32_t RegisterWindowMessage(const uint16_t *name)
{
    char text[256];
    return message(utf8(name, text, sizeof text));
}

/* NIM_ADD (0) and NIM_DELETE (2) of one icon. */
int Shell_NotifyIcon(uint32_t action, const Notify *data)
{
    char tip[512];
    if (action == 0 && !inTray) {
        tray = *data;
        inTray = 1;
        printf("icon added: id %u, tooltip \"%s\"\n", data->id, utf8(data->tip, tip, sizeof tip));
    } else if (action == 2 && inTray && tray.hwnd == data->hwnd && tray.id == data->id) {
        inTray = 0;
        printf("icon removed: id %u\n", data->id);
    } else return 0;
    fflush(stdout);
    return 1;
}

int MessageBox(intptr_t hwnd, const uint16_t *text, const uint16_t *title, uint32_t flags)
{
    char body[4096], head[256];
    printf("box \"%s\":\n%s\n[OK]\n", utf8(title, head, sizeof head), utf8(text, body, sizeof body));
    fflush(stdout);
    return 1; /* IDOK */
}

intptr_t CreatePopupMenu(void)
{
    menuItems = 0;
    return ++handles;
}

int AppendMenu(intptr_t menu, uint32_t flags, uintptr_t id, const uint16_t *text)
{
    if (menuItems == 16) return 0;
    items[menuItems].flags = flags;
    items[menuItems].id = id;
    utf8(text, items[menuItems++].text, sizeof items->text);
    return 1;
}

int GetCursorPos(Point *pt)
{
    pt->x = pt->y = 0;
    return 1;
}

int SetForegroundWindow(intptr_t hwnd) { return 1; }

/* Shows the menu, and the user's next line chooses: an item's id, or an empty line for nothing (0). */
uint32_t TrackPopupMenu(intptr_t menu, uint32_t flags, int x, int y, int reserved, intptr_t hwnd, intptr_t rect)
{
    char line[256];
    puts("menu:");
    for (int i = 0; i < menuItems; i++)
        if (items[i].flags & 0x800) puts("  ----------"); /* MF_SEPARATOR */
        else printf("  %lu  %s\n", (unsigned long)items[i].id, items[i].text);
    say("type an item's id, or an empty line to close the menu");
    if (user(line, sizeof line) && *line)
        for (int i = 0; i < menuItems; i++)
            if (!(items[i].flags & 0x800) && items[i].id == strtoul(line, NULL, 10)) return items[i].id;
    say("menu closed, nothing chosen");
    return 0;
}

int DestroyMenu(intptr_t menu)
{
    menuItems = 0;
    return 1;
}
