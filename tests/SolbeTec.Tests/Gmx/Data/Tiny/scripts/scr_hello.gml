///scr_hello()
return 42;
