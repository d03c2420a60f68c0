/* Stand-in for kernel32.dll's IsWow64Process2, the one call the downloader makes before any
   path rule. It answers as ARM64 Windows answers a native ARM64 process: not under WOW64
   (process machine 0) on a native ARM64 machine (0xAA64). Preload it under Mono. */
int IsWow64Process2(void *process, unsigned short *processMachine, unsigned short *nativeMachine)
{
    (void)process;
    *processMachine = 0;
    *nativeMachine = 0xAA64;
    return 1;
}
