/*
 * Polling interval timer: Elapsed returns true once the given time exceeds the scheduled time,
 * then schedules the next one an interval later; Reset makes any positive time fire.
 */
namespace JoinFS
{
    class Timer
    {
        readonly double interval;
        double nextTime;

        public Timer(double interval)
        {
            this.interval = interval;
            Reset();
        }

        public void Reset()
        {
            this.nextTime = 0.0;
        }

        public void SetNextTime(double nextTime)
        {
            this.nextTime = nextTime;
        }

        public bool Elapsed(double time)
        {
            if (time > this.nextTime)
            {
                // Schedules from the check time, so late checks never fire twice to catch up; with
                // interval 5, a check at 12 fires next only after 17.
                nextTime = time + interval;
                return true;
            }
            return false;
        }
    }
}
