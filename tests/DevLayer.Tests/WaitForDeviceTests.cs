/*
 * Tests the activities that wait for a device to be placed on or taken off the simulated bus.
 * Start wires Completed and Logged and runs the activity on a task, and the tests poll the
 * returned function until a purpose arrives. Placing or removing the simulated device ends a wait,
 * and so does a Cancel user action pushed through ChangeStorage. The Read, Start and
 * Initialization variants run synchronously, with the device already in the state they need.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ActivitiesInterface;
using ActivityContents;
using DevLayer.Activity;
using Xunit;

namespace DevLayer.Tests
{
    public class WaitForDeviceTests : Bench
    {
        /// <summary>
        /// Starts a waiting activity as the host does, on a thread of its own, and gives the
        /// purpose it has ended with so far (null while it waits).
        /// </summary>
        private static Func<Purpose> Start(ActivitiesInterface.Activity activity, List<LoggableEventArgs> log)
        {
            Purpose purpose = null;
            // Keeps only the first purpose, so a later Completed cannot replace the result the
            // test checks.
            activity.Completed += (s, p) => purpose = purpose ?? p;
            // Logged is raised on the task's thread while the test thread reads the list, so
            // additions are locked.
            activity.Logged += (s, e) => { lock (log) log.Add(e); };
            activity.Reset();
            Task.Run(() => activity.Run());
            // Reads the captured variable on each call, so it gives null until the activity
            // completes.
            return () => purpose;
        }

        [Fact]
        public void Waiting_for_a_device_ends_when_one_is_placed_and_logs_its_chip()
        {
            var simulated = Driver("Driver 40", "1.0", 0);
            simulated.Placed = false;
            // Set true so the test can see the activity clear it, which marks that the wait has
            // begun before the device is placed.
            var content = new WaitForDeviceActionActivityContent { EarlierActivityFailed = true };
            var log = new List<LoggableEventArgs>();

            var ended = Start(new WaitForDeviceActivity(content, false), log);
            Assert.Equal("WaitForDevicePresent", content.CurrentStep);
            WaitUntil(() => !content.EarlierActivityFailed, "the wait to start");
            simulated.Placed = true;
            WaitUntil(() => ended() != null, "the wait to end");

            Assert.IsType<SuccessPurpose>(ended());
            // Exactly one entry, of type MainActivity, is logged for the placed device.
            Assert.Equal(LoggableEventArgs.Type.MainActivity, Assert.Single(log).LogType);

            // The device is already placed, so both activities end at once with success and set
            // their own step names.
            Assert.IsType<SuccessPurpose>(Run(new WaitForDeviceToReadActivity(content, false)));
            Assert.Equal("Read", content.CurrentStep);
            Assert.IsType<SuccessPurpose>(Run(new WaitForDeviceToStartActivity(content, false)));
            Assert.Equal("Start", content.CurrentStep);
        }

        [Fact]
        public void Waiting_for_a_device_that_never_comes_ends_on_the_users_cancel()
        {
            Driver("Driver 40", "1.0", 0).Placed = false;
            var content = new WaitForDeviceActionActivityContent();
            var log = new List<LoggableEventArgs>();

            var ended = Start(new WaitForDeviceActivity(content, false), log);
            WaitUntil(() => !content.EarlierActivityFailed, "the wait to start");
            // The cancel is set on the content and then pushed with ChangeStorage; with no device
            // placed, nothing is logged.
            content.UserAction = WaitForDeviceActionActivityStep.Cancel;
            content.ChangeStorage();
            WaitUntil(() => ended() != null, "the wait to end");

            Assert.IsType<CancelPurpose>(ended());
            Assert.Empty(log);
        }

        [Fact]
        public void Waiting_for_the_device_to_leave_ends_when_it_is_taken_away_or_on_cancel()
        {
            var simulated = Driver("Driver 40", "1.0", 0);
            var content = new WaitForDeviceActionActivityContent();
            var log = new List<LoggableEventArgs>();

            var ended = Start(new DoneAndWaitForDeviceLeaveActivity(content, false), log);
            Assert.Equal("Done", content.CurrentStep);
            // Taking the device away ends the leave wait with success and logs nothing.
            simulated.Placed = false;
            WaitUntil(() => ended() != null, "the device to leave");
            Assert.IsType<SuccessPurpose>(ended());
            Assert.Empty(log);

            simulated.Placed = true;
            // Reuses the same content; the device stays placed, so only the user's cancel ends
            // this run.
            ended = Start(new DoneAndWaitForDeviceLeaveActivity(content, false), log);
            content.UserAction = WaitForDeviceActionActivityStep.Cancel;
            content.ChangeStorage();
            WaitUntil(() => ended() != null, "the cancel");
            Assert.IsType<CancelPurpose>(ended());
            // The device is still there, so its chip id is logged.
            Assert.Equal(LoggableEventArgs.Type.NodeStatus, Assert.Single(log).LogType);

            // The Cancel left from the previous run is replaced by Done before the last activity
            // runs with the device taken away.
            content.UserAction = WaitForDeviceActionActivityStep.Done;
            simulated.Placed = false;
            Assert.IsType<SuccessPurpose>(Run(new DoneAndWaitForDeviceToStartActivity(content, false)));
            Assert.Equal("Initialization", content.CurrentStep);
        }
    }
}
