// Stand-in for the game's Il2CppScheduleOne.GameTime (only what the mod uses).
using System.Runtime.CompilerServices;
using Il2CppScheduleOne.DevUtilities;

namespace Il2CppScheduleOne.GameTime
{
    // The clock is HHmm (1230 = 12:30); it only moves when it is set.
    public class TimeManager : NetworkSingleton<TimeManager>
    {
        public int CurrentTime = 1200;
        public int ElapsedDays;

        public void SetTime(int time) { CurrentTime = time; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RpcLogic___OnTimeSkip_Client(int oldTime, int newTime) { }
    }
}
