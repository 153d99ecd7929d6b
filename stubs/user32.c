/* Stand-in for Windows' user32 and a running AutoCAD, for running the toolbar off Windows.
 * Not the real library: it holds only the calls that Form1 and CSharpAPIsDemo make.
 * When the environment variable ACAD_STANDIN names a file, one AutoCAD main window exists
 * (handle ACAD_HWND, it fills the screen) and each call that reaches the host adds a line to
 * that file. When it is unset, no AutoCAD window exists and nothing is written. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define ACAD_HWND 0xacad
#define ACAD_TITLE "AutoCAD - [Drawing1.dwg]"
#define WM_COPYDATA 74

struct copydata { void *dwData; int cbData; char *lpData; };

static FILE *host(void)
{
	const char *path = getenv("ACAD_STANDIN");
	return path ? fopen(path, "a") : NULL;
}

int ReleaseCapture(void) { return 1; }

/* lParam is a COPYDATASTRUCT only for WM_COPYDATA, an int otherwise. */
long SendMessage(unsigned int hwnd, int msg, int wParam, void *lParam)
{
	FILE *f = host();
	if (!f) return 0;
	if (msg == WM_COPYDATA && hwnd == ACAD_HWND) {
		struct copydata *data = lParam;
		fprintf(f, "WM_COPYDATA %d %s", data->cbData, data->lpData);
	} else {
		fprintf(f, "SendMessage %#x %#x %#x\n", hwnd, msg, wParam);
	}
	fclose(f);
	return 1;
}

int SetForegroundWindow(unsigned int hwnd)
{
	FILE *f = host();
	if (!f) return 0;
	fprintf(f, "SetForegroundWindow %#x\n", hwnd);
	fclose(f);
	return 1;
}

int WindowFromPoint(int x, int y) { return getenv("ACAD_STANDIN") ? ACAD_HWND : 0; }

int GetParent(int hwnd) { return 0; }

int EnumWindows(int (*proc)(int, int), int lParam)
{
	if (getenv("ACAD_STANDIN")) proc(ACAD_HWND, lParam);
	return 1;
}

int GetWindowText(int hwnd, char *text, int max)
{
	snprintf(text, max, "%s", hwnd == ACAD_HWND ? ACAD_TITLE : "");
	return strlen(text);
}
