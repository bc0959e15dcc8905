/* Stand-in for the user32.dll functions that the tray calls, so that it runs under Mono on Linux.
   Under Mono an icon handle is a libgdiplus image, so DestroyIcon disposes of that image. There is no
   display power here to report: a power-setting registration only hands back a handle. */
extern int GdipDisposeImage(void *image);

static int registration;

int DestroyIcon(void *icon) { return GdipDisposeImage(icon) == 0; }

void *RegisterPowerSettingNotification(void *recipient, const void *setting, int flags) {
    (void)setting; (void)flags;
    return recipient ? &registration : 0;
}

int UnregisterPowerSettingNotification(void *handle) { return handle == &registration; }
