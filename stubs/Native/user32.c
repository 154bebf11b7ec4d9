/* Stand-in for the one Windows call the dialogs make, user32 SendMessage: under Mono there is
   no user32, and the call is a no-op that returns 0. fendenix.csproj builds it as libuser32.so. */
long SendMessage(void *hWnd, int msg, void *wParam, void *lParam)
{
    return 0;
}
