/* Stand-in for Windows' user32.dll under Mono: the two calls BaseControlWindow.SetupSystemMenu makes.
 * There is no Win32 system menu here, so GetSystemMenu hands back no menu and AppendMenu fails,
 * as user32 does for a window without one. */

int GetSystemMenu(int hwnd, int bRevert)
{
    return 0;
}

int AppendMenu(int hMenu, int flags, int idNewItem, const char *newItem)
{
    return 0;
}
