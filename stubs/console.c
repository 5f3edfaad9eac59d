/* Stand-in for Windows' console window calls (kernel32 GetConsoleWindow, user32 ShowWindow),
   which tileserver's -hide makes; there is no console window to hide on these machines.
   One handle, whose shown/hidden state ShowWindow sets. */
static int shown = 1;

void *GetConsoleWindow(void)
{
    return &shown;
}

int ShowWindow(void *window, int command)
{
    int *state = window;
    int was = *state;
    *state = command != 0;
    return was;
}
