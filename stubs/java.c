/* Stand-in for jre/bin/java.exe running the Cobol compiler: it prints its arguments and writes
   them, one a line, to java-args.txt in its working directory. With --jit it runs until a line
   or the end of its standard input, otherwise it ends at once. */
#include <stdio.h>
#include <string.h>

int main(int argc, char **argv)
{
    FILE *out = fopen("java-args.txt", "w");
    int jit = 0;
    for (int i = 1; i < argc; i++) {
        printf("%s\n", argv[i]);
        fprintf(out, "%s\n", argv[i]);
        jit |= strcmp(argv[i], "--jit") == 0;
    }
    fclose(out);
    fflush(stdout);
    for (int c = 0; jit && c != '\n' && c != EOF;) {
        c = getchar();
    }
    return 0;
}
