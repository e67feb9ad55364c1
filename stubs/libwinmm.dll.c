/* Stand-in for Windows' winmm.dll: the timer-resolution calls the glasses-view picture loop brackets its
 * 5 ms ticks with. Linux timers are already fine-grained, so both succeed without changing anything. */
#define TIMERR_NOERROR 0u

unsigned timeBeginPeriod(unsigned period) { (void)period; return TIMERR_NOERROR; }
unsigned timeEndPeriod(unsigned period) { (void)period; return TIMERR_NOERROR; }
