/* Plain stand-in of Win32 user32.dll for Mono off Windows: the window calls the updater makes
   (SetForegroundWindow) answer that they did nothing. Built as libuser32.so into the installation's
   Bin; LD_LIBRARY_PATH names that folder for the updater and the copies it starts. */
int SetForegroundWindow(void *window)
{
    (void)window;
    return 0;
}
