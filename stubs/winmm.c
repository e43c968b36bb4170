/* Stand-in for Windows' winmm.dll, which Mono can't load here: Sim's constructor and finalizer
   call timeBeginPeriod/timeEndPeriod; both do nothing and report success. */
unsigned int timeBeginPeriod(unsigned int period) { return 0; }
unsigned int timeEndPeriod(unsigned int period) { return 0; }
