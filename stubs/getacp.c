/* Stand-in for the Windows system call GetACP (kernel32), which TextFileCodec asks for the ANSI code page.
   Linux has no kernel32, so the Core's build compiles this into libkernel32.dll.so off Windows; it answers
   1252 (Western European), the ANSI code page of an English or Western European Windows. */
int GetACP(void) { return 1252; }
