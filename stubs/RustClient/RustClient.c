/* Stand-in for the game client RustClient.exe: gives the launcher a process to start, and to end
   when it closes. The real game client, put beside Launcher.exe instead, is started the same way. */
#include <stdio.h>

int main(void)
{
    printf("RustClient stand-in: the game client is not included. Press Enter to quit.\n");
    getchar();
    return 0;
}
