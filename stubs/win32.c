/* Stand-in for Windows' kernel32.dll and user32.dll under Mono (mapped by stubs/ws.exe.config).
   Program.Main hides its console window; here there is no console window to hide,
   so both calls do nothing and return 0. */
void *GetConsoleWindow(void) { return 0; }
int ShowWindow(void *hWnd, int nCmdShow) { return 0; }
