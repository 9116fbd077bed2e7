/*
 * Contract for a scheduled job: an enabled flag, a tick handler and a schedule reload.
 */
namespace Velverix.MediaSync.WpfClient40.Code.Timers
{
    interface ITimer
    {
        bool Enabled { get; set; }
        void Timer_Elapsed();
        void UpdateTimer();
    }
}
