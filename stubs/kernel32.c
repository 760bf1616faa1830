/* Stand-in for Windows' kernel32.dll, for running HD1Uninstaller under Mono on Linux.
 * It holds the one function the program calls. A process here already writes to the
 * terminal that started it, so there is nothing to attach and AttachConsole answers success.
 * Build: gcc -shared -fPIC -o stubs/libkernel32.so stubs/kernel32.c
 * Load it with LD_PRELOAD: Mono looks kernel32 functions up in its own process. */

int AttachConsole(int dwProcessId)
{
    (void)dwProcessId;
    return 1; /* Win32 TRUE */
}
