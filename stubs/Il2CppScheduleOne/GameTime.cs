// Stand-in for the game's Il2CppScheduleOne.GameTime (only what the mod uses).
using System.Runtime.CompilerServices;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ObjectScripts;
using UnityEngine;

namespace Il2CppScheduleOne.GameTime
{
    // The clock is HHmm (1230 = 12:30); it moves with the engine's frames, MinutesPerSecond game minutes per second.
    public class TimeManager : NetworkSingleton<TimeManager>
    {
        public int CurrentTime = 1200;
        public int ElapsedDays;
        public float MinutesPerSecond = 1f;
        float _minuteCarry;

        void Update()
        {
            _minuteCarry += Time.deltaTime * MinutesPerSecond;
            while (_minuteCarry >= 1f) { _minuteCarry -= 1f; PassMinute(); }
        }

        // One game minute: the clock moves on (a new day at midnight) and the time of every station passes.
        void PassMinute()
        {
            int m = CurrentTime / 100 * 60 + CurrentTime % 100 + 1;
            if (m >= 1440) { m -= 1440; ElapsedDays++; }
            CurrentTime = m / 60 * 100 + m % 60;
            foreach (var s in FindObjectsOfType<MixingStation>()) s.OnTimePass(1);
            foreach (var r in FindObjectsOfType<DryingRack>()) r.OnTimePass(1);
        }

        public void SetTime(int time) { CurrentTime = time; }

        // The player sleeps (stand-in only entry): the clock jumps to wakeTime (a new day when that passes midnight)
        // and every client hears of the skip.
        public void Sleep(int wakeTime = 700)
        {
            int oldTime = CurrentTime;
            if (wakeTime < oldTime) ElapsedDays++;
            CurrentTime = wakeTime;
            RpcLogic___OnTimeSkip_Client(oldTime, wakeTime);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RpcLogic___OnTimeSkip_Client(int oldTime, int newTime) { }
    }
}
