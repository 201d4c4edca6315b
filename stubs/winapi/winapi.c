/*
 * Stand-in for the Windows DLLs (shell32, user32, uxtheme, gdi32, opengl32, glu32) that
 * MinolioCommon's WinApi and EdicPlayer's OpenGLCanvas import, so that they run under Mono on
 * Linux. Mapped with dllmap entries in MinolioCommon.dll.config and EdicPlayer.exe.config.
 * Only the called functions: ExtractIcon gives a blank placeholder icon (a libgdiplus bitmap,
 * the form Mono's Icon.FromHandle takes), SHFileOperation moves files to the desktop trash,
 * and the window and OpenGL calls are a plain stand-in that returns success and draws nothing.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <libgen.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

/* ---- shell32 / user32: icons ---- */

typedef struct { uint32_t version; void *callback; int suppressThread; int suppressCodecs; } GdiplusStartupInput;

static void *gdiplus(const char *name) {
	static void *lib;
	static uintptr_t token;
	if (!lib) {
		lib = dlopen("libgdiplus.so.0", RTLD_NOW | RTLD_GLOBAL);
		if (!lib) return NULL;
		GdiplusStartupInput input = { 1, NULL, 0, 0 };
		int (*startup)(uintptr_t *, const GdiplusStartupInput *, void *) = dlsym(lib, "GdiplusStartup");
		if (startup) startup(&token, &input, NULL);
	}
	return dlsym(lib, name);
}

void *ExtractIcon(void *instance, const char *file, unsigned index) {
	int (*create)(int, int, int, int, void *, void **) = gdiplus("GdipCreateBitmapFromScan0");
	void *bitmap = NULL;
	/* 32x32, 32 bits per pixel ARGB, left transparent: a blank placeholder */
	if (!create || create(32, 32, 0, 0x26200A, NULL, &bitmap) != 0) return NULL;
	return bitmap;
}

int DestroyIcon(void *icon) {
	int (*dispose)(void *) = gdiplus("GdipDisposeImage");
	return dispose && icon && dispose(icon) == 0;
}

/* ---- shell32: file operations ---- */

typedef struct {
	void *hwnd;
	uint32_t wFunc;
	const char *pFrom;
	const char *pTo;
	uint16_t fFlags;
	int fAnyOperationsAborted;
	void *hNameMappings;
	const char *lpszProgressTitle;
} SHFILEOPSTRUCT;

#define FO_DELETE 3
#define FOF_ALLOWUNDO 0x40

static int copyFile(const char *from, const char *to) {
	FILE *in = fopen(from, "rb"), *out = in ? fopen(to, "wb") : NULL;
	char buffer[65536];
	size_t n;
	int result = in && out ? 0 : -1;
	while (result == 0 && (n = fread(buffer, 1, sizeof buffer, in)) > 0)
		if (fwrite(buffer, 1, n, out) != n) result = -1;
	if (in) fclose(in);
	if (out && fclose(out) != 0) result = -1;
	if (result == 0) result = unlink(from);
	else if (out) unlink(to);
	return result;
}

static void makeFolders(const char *path) {
	char folder[4096];
	snprintf(folder, sizeof folder, "%s", path);
	for (char *slash = strchr(folder + 1, '/'); slash; slash = strchr(slash + 1, '/')) {
		*slash = 0;
		mkdir(folder, 0700);
		*slash = '/';
	}
	mkdir(folder, 0700);
}

static int moveToTrash(const char *path) {
	const char *home = getenv("HOME");
	char trash[4096], files[4096], info[4096], target[4096], infoPath[4096], copy[4096], stamp[32];
	char *dataHome = getenv("XDG_DATA_HOME");
	if (dataHome && *dataHome) snprintf(trash, sizeof trash, "%s/Trash", dataHome);
	else snprintf(trash, sizeof trash, "%s/.local/share/Trash", home ? home : "");
	snprintf(files, sizeof files, "%s/files", trash);
	snprintf(info, sizeof info, "%s/info", trash);
	makeFolders(files);
	makeFolders(info);

	snprintf(copy, sizeof copy, "%s", path);
	const char *name = basename(copy);
	struct stat st;
	snprintf(target, sizeof target, "%s/%s", files, name);
	snprintf(infoPath, sizeof infoPath, "%s/%s.trashinfo", info, name);
	for (int i = 2; stat(target, &st) == 0 || stat(infoPath, &st) == 0; i++) {
		snprintf(target, sizeof target, "%s/%s.%d", files, name, i);
		snprintf(infoPath, sizeof infoPath, "%s/%s.%d.trashinfo", info, name, i);
	}

	time_t now = time(NULL);
	strftime(stamp, sizeof stamp, "%Y-%m-%dT%H:%M:%S", localtime(&now));
	FILE *f = fopen(infoPath, "w");
	if (!f) return -1;
	fprintf(f, "[Trash Info]\nPath=%s\nDeletionDate=%s\n", path, stamp);
	fclose(f);

	if (rename(path, target) == 0 || (errno == EXDEV && copyFile(path, target) == 0)) return 0;
	unlink(infoPath);
	return -1;
}

int SHFileOperation(SHFILEOPSTRUCT *operation) {
	if (operation->wFunc != FO_DELETE || !operation->pFrom) return 1;
	int failed = 0;
	/* pFrom is a list of paths, each ending in a NUL, closed by an empty one */
	for (const char *path = operation->pFrom; *path; path += strlen(path) + 1) {
		int result = (operation->fFlags & FOF_ALLOWUNDO) ? moveToTrash(path) : unlink(path);
		if (result != 0) failed = 1;
	}
	operation->fAnyOperationsAborted = 0;
	return failed;
}

/* ---- uxtheme / user32: windows ---- */

int SetWindowTheme(void *window, const void *subAppName, const void *subIdList) { return 0; }
int ShowWindow(int window, int command) { return 1; }
void *SetForegroundWindow(int window) { return (void *)1; }

/* ---- user32 / gdi32 / opengl32 / glu32: a renderer stand-in that draws nothing ---- */

void *GetDC(void *window) { return (void *)1; }
int ReleaseDC(void *window, void *dc) { return 1; }
int ChoosePixelFormat(void *dc, void *descriptor) { return 1; }
int SetPixelFormat(void *dc, int format, void *descriptor) { return 1; }
int SwapBuffers(void *dc) { return 1; }
void *wglCreateContext(void *dc) { return (void *)1; }
int wglMakeCurrent(void *dc, void *context) { return 1; }
int wglDeleteContext(void *context) { return 1; }
void glBegin(unsigned mode) {}
void glClear(unsigned mask) {}
void glClearColor(float red, float green, float blue, float alpha) {}
void glColor3f(float red, float green, float blue) {}
void glColor3ub(unsigned char red, unsigned char green, unsigned char blue) {}
void glEnd(void) {}
void glFlush(void) {}
void glLoadIdentity(void) {}
void glMatrixMode(unsigned mode) {}
void glVertex2f(float x, float y) {}
void glViewport(int x, int y, int width, int height) {}
void gluPerspective(double fovy, double aspect, double zNear, double zFar) {}
