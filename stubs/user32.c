/* Stand-in for Windows' user32.dll under Mono: the global hotkey is part of Windows itself.
   RegisterHotKey registers nothing and reports success; no WM_HOTKEY ever comes here. */
int RegisterHotKey(void *hwnd, int id, unsigned int modifiers, unsigned int vk) { return 1; }
