/*
 * Measures how long two features are used with timers that, when stopped, record a statistic
 * holding the elapsed seconds. The walk timer runs while fly mode is off and stops when it turns
 * on. Both timers stop and report when the application quits.
 */
using UnityEngine;
using System;
using aux;
using ralveto;
using VIB_Settings;
using vim;

public class StatisticsCollector : MonoBehaviour
{
    private MyTimer rulerTimer = new MyTimer(StatActionType.UsingRulerFeature);
    private MyTimer walkTimer = new MyTimer(StatActionType.NavigationFlyModeInterval);

    void Awake()
    {
        Singleton<StatisticsManager>.Instance.OnQuittingApplication += OnQuittingApplicationHandler;
        Singleton<FeaturesHlp>.Instance.FlyModeChanged += HandleFlyModeChanged;
    }

    void OnQuittingApplicationHandler()
    {
        walkTimer.StopAndSendStatistic();
        rulerTimer.StopAndSendStatistic();
    }

    /// <summary>
    /// Turning fly mode off again while the timer runs keeps the first start time, so the whole
    /// interval is measured once.
    /// </summary>
    private void HandleFlyModeChanged(bool fly)
    {
        if (fly)
            walkTimer.StopAndSendStatistic();
        else
            walkTimer.StartIfNotRunning();
    }

    private class MyTimer
    {
        private readonly StatActionType actionType;

        private bool started = false;
        private DateTime startTime;

        public MyTimer(StatActionType actionType)
        {
            this.actionType = actionType;
        }

        public void StartIfNotRunning()
        {
            if (!started)
            {
                started = true;
                startTime = DateTime.UtcNow;
            }
        }

        public bool IsRunning()
        {
            return started;
        }

        /// <summary>
        /// Stopping a timer that never started records nothing. Stopping after 90.5 seconds records
        /// duration "90.5", and the timer can then start afresh.
        /// </summary>
        public void StopAndSendStatistic()
        {
            if (started)
            {
                started = false;

                var duration = (DateTime.UtcNow - startTime).TotalSeconds.ToString();
                var parameters = new System.Collections.Generic.Dictionary<string, string>
                {
                    { "duration", duration }
                };
                Statistics.AddStat(actionType, parameters);
            }        
        }
    }
}
