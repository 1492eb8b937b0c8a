/* Stand-in for the kernel32.dll console calls that ConsoleHost imports, for Mono off Windows:
   attributes become an ANSI colour (intensity as bold) when standard output is a terminal. */
#include <stdint.h>
#include <stdio.h>
#include <unistd.h>

#define STD_OUTPUT_HANDLE -11
#define STANDARD_OUTPUT ((void *)(intptr_t)(STDOUT_FILENO + 1))

void *GetStdHandle(int nStdHandle)
{
  return nStdHandle == STD_OUTPUT_HANDLE ? STANDARD_OUTPUT : (void *)(intptr_t)-1;
}

int SetConsoleTextAttribute(void *hConsoleOutput, int wAttributes)
{
  /* Like Windows, a handle that GetStdHandle did not give is refused. */
  if(hConsoleOutput != STANDARD_OUTPUT)
    return 0;
  if(isatty(STDOUT_FILENO))
  {
    /* FOREGROUND_BLUE = 1, GREEN = 2, RED = 4 become ANSI's red = 1, green = 2, blue = 4. */
    int colour = (wAttributes & 4 ? 1 : 0) | (wAttributes & 2) | (wAttributes & 1 ? 4 : 0);
    dprintf(STDOUT_FILENO, "\033[%d;3%dm", wAttributes & 8 ? 1 : 0, colour);
  }
  return 1;
}
