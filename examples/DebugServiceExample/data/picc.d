c 8 0001 main "main.c"
c 9 0002 main "main.c"
c 12 0003 main "main.c"
c 12 0004 main "main.c"
c 13 0005 main "main.c"
c 3 0006 sub "main.c"
c 4 0007 sub "main.c"
v 0 1 1 count 32
v 0 2 1 value 33
