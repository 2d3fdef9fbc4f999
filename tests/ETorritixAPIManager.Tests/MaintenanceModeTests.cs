/*
 * These tests check how AlertManager.DetermineMaintenanceModeAction decides whether to enter,
 * exit, exit then re-enter, or leave event storm maintenance mode alone, and which alerts it hands
 * back to send. The policy comes from the fixture: five events within ten minutes, and sixty
 * minutes of maintenance mode. Settings and the persistence manager are shared singletons, so
 * every test begins and ends with maintenance mode off, no start time and an empty AlertHistory
 * table. Helpers build alerts spaced one minute apart, and can put the mode's start two hours back
 * so that it has already ended.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Torritix.Services.Ph.Ome.Persistence;
using Torritix.Services.PHome.Objects.Persistable;
using Torritix.Services.PHome.Objects.Serviceable;
using Torritix.Services.PHome.Setting;
using Xunit;

namespace Torritix.Services.PHome.ETorritixAPIManager.Tests
{
    // Event storm policy of the fixture: 5 events in 10 minutes, 60 minutes of maintenance mode.
    [Collection("Server")]
    public class MaintenanceModeTests : IDisposable
    {
        public MaintenanceModeTests()
        {
            // xUnit builds a new instance for each test, so clearing here means a test starts
            // clean even if an earlier one stopped before its Dispose ran.
            Dispose();
        }

        public void Dispose()
        {
            Settings.GetInstance().MaintenanceMode = false;
            Settings.GetInstance().MaintenanceModeStartTime = "";
            // History rows left by one test would otherwise count toward the next test's storm.
            PersistenceManager.GetInstance().Truncate("AlertHistory");
        }

        // one alert a minute from the given time, IDs counting from 1
        private static List<PhoneHomeAlertsResult> Alerts(DateTime? first, int count)
        {
            // For example, a first time of 10:00 and a count of 3 give IDs 1, 2 and 3 at 10:01,
            // 10:02 and 10:03. A null first time gives alerts with no time at all.
            return Enumerable.Range(1, count).Select(i => new PhoneHomeAlertsResult { AlertId = i, DateTime = first?.AddMinutes(i) }).ToList();
        }

        // in event storm maintenance mode since two hours ago, so it ended an hour ago
        private static DateTime StartedTwoHoursAgo()
        {
            Settings.GetInstance().MaintenanceMode = true;
            Settings.GetInstance().MaintenanceModeStartTime = DateTime.Now.AddHours(-2).ToString();
            // Returns the start time as read back from the string setting, which drops fractions
            // of a second, so that offsets from it match the stored value.
            return DateTime.Parse(Settings.GetInstance().MaintenanceModeStartTime);
        }

        private static long[] Ids(List<PhoneHomeAlertsResult> alerts)
        {
            return alerts.Select(alert => alert.AlertId).ToArray();
        }

        [Fact]
        public void AnEventStormEntersAtTheAlertThatReachesTheCountWithTheHistory()
        {
            DateTime now = DateTime.Now;
            PersistenceManager.GetInstance().Update(new AlertHistory { FireTime = now.AddMinutes(-3) });
            PersistenceManager.GetInstance().Update(new AlertHistory { FireTime = now.AddMinutes(-2) });
            List<PhoneHomeAlertsResult> send;
            // The events fall at -3, -2, +1, +2 and +3 minutes, a span of six minutes. Alert 3 is
            // the fifth event, so it enters the mode, and only alerts 1 and 2 are passed on.
            Assert.Equal(MaintenanceModeAction.EnterMaintenanceMode, AlertManager.DetermineMaintenanceModeAction(Alerts(now, 4), out send));
            Assert.Equal(new long[] { 1, 2 }, Ids(send));
        }

        [Fact]
        public void BelowTheCountOrUndatedAllAlertsAreSent()
        {
            List<PhoneHomeAlertsResult> send;
            // Four alerts on their own stay below the count of five.
            Assert.Equal(MaintenanceModeAction.DoNothing, AlertManager.DetermineMaintenanceModeAction(Alerts(DateTime.Now, 4), out send));
            Assert.Equal(4, send.Count);
            // Six alerts pass the count, but with no times they cannot fall within the ten-minute
            // window.
            Assert.Equal(MaintenanceModeAction.DoNothing, AlertManager.DetermineMaintenanceModeAction(Alerts(null, 6), out send));
            Assert.Equal(6, send.Count);
        }

        [Fact]
        public void InMaintenanceModeAlertsAreDropped()
        {
            AlertManager.InEventStormMaintenanceMode = true;
            List<PhoneHomeAlertsResult> send;
            Assert.Equal(MaintenanceModeAction.DoNothing, AlertManager.DetermineMaintenanceModeAction(Alerts(DateTime.Now, 2), out send));
            // While the mode is on, the send list comes back null rather than empty.
            Assert.Null(send);
        }

        [Fact]
        public void AfterMaintenanceModeOnlyTheAlertsAfterItsEndAreSent()
        {
            DateTime start = StartedTwoHoursAgo();
            // The alerts fall at +31 minutes, inside the mode, and at +91 minutes, after the mode
            // ended at +60.
            List<PhoneHomeAlertsResult> alerts = Alerts(start.AddMinutes(30), 1).Concat(Alerts(start.AddMinutes(90), 1)).ToList();
            // Both alerts came from separate one-alert calls and so both have ID 1; this gives
            // them distinct IDs.
            alerts[1].AlertId = 2;
            List<PhoneHomeAlertsResult> send;
            Assert.Equal(MaintenanceModeAction.ExitMaintenanceMode, AlertManager.DetermineMaintenanceModeAction(alerts, out send));
            Assert.Equal(new long[] { 2 }, Ids(send));
        }

        [Fact]
        public void ANewStormAfterMaintenanceModeExitsThenEnters()
        {
            DateTime start = StartedTwoHoursAgo();
            List<PhoneHomeAlertsResult> send;
            // All six alerts, at +62 to +67 minutes, arrive after the end at +60, so the mode
            // exits. Alerts 1 to 4 are sent, and alert 5 is the fifth within ten minutes, so the
            // mode enters again and alerts 5 and 6 are held back.
            Assert.Equal(MaintenanceModeAction.ExitThenEnterMaintenanceMode, AlertManager.DetermineMaintenanceModeAction(Alerts(start.AddMinutes(61), 6), out send));
            Assert.Equal(new long[] { 1, 2, 3, 4 }, Ids(send));
        }

        [Fact]
        public void ManualAndEventStormMaintenanceModeAreToldApart()
        {
            AlertManager.InEventStormMaintenanceMode = true;
            Assert.True(AlertManager.InMaintenanceMode);
            Assert.True(AlertManager.InEventStormMaintenanceMode);
            Assert.False(AlertManager.InManualMaintenanceMode);
            Assert.False(AlertManager.ShouldExitEventStormMaintenanceMode());
            // A negative length puts the end of the mode before its start, so the same state that
            // was not due to exit under sixty minutes now is.
            Settings.GetInstance().MaintenanceModeLengthMinutes = -1;
            try
            {
                Assert.True(AlertManager.ShouldExitEventStormMaintenanceMode());

                // a manual mode has no start time and never times out
                AlertManager.InManualMaintenanceMode = true;
                Assert.True(AlertManager.InManualMaintenanceMode);
                Assert.False(AlertManager.InEventStormMaintenanceMode);
                Assert.False(AlertManager.ShouldExitEventStormMaintenanceMode());
            }
            finally
            {
                // Restores the fixture's sixty minutes even if an assert throws, so later tests
                // keep the same policy.
                Settings.GetInstance().MaintenanceModeLengthMinutes = 60;
            }

            AlertManager.InManualMaintenanceMode = false;
            // Turning manual mode off leaves no maintenance mode of either kind.
            Assert.False(AlertManager.InMaintenanceMode);
        }
    }
}
