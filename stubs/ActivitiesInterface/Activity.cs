// Stand-in for the tool's workflow engine (ActivitiesInterface): the activity base that the host
// runs, the purposes an activity ends with, log events, exit codes and the common content base.
using System;
using System.Threading;

namespace ActivitiesInterface
{
    /// <summary>
    /// What every activity content offers the engine: the step shown to the user and the outcome of
    /// a failed step.
    /// </summary>
    public interface IActivityContent
    {
        void SetCurrentStep(string step);

        ExitCode LastExitCode { get; set; }

        Tuple<string, string> StepAndGuiMessage { get; set; }
    }

    /// <summary>
    /// The common base of the host's contents.
    /// </summary>
    public class ActivityContent : IActivityContent
    {
        public enum BadgeUserAction
        {
            None,
            AbortNfc
        }

        public string CurrentStep { get; private set; }

        public ExitCode LastExitCode { get; set; }

        public Tuple<string, string> StepAndGuiMessage { get; set; }

        public void SetCurrentStep(string step)
        {
            CurrentStep = step;
        }
    }

    public abstract class Purpose
    {
    }

    public class SuccessPurpose : Purpose
    {
    }

    public class FailurePurpose : Purpose
    {
    }

    public class CancelPurpose : Purpose
    {
    }

    public class RetryPurpose : Purpose
    {
    }

    public class TerminatedPurpose : Purpose
    {
    }

    /// <summary>
    /// One step of a workflow. The host calls Reset, then Run, and waits for Completed; while the activity
    /// waits for the user, InteractionRequired is raised and the host answers with
    /// CompleteInteraction.
    /// </summary>
    public abstract class Activity
    {
        private readonly ManualResetEventSlim _interactionCompleted = new ManualResetEventSlim(false);

        protected Activity(IActivityContent activityContent, bool waitForUserInput, bool ignoreWarnings = false)
        {
            WaitForUserInput = waitForUserInput;
            IgnoreWarnings = ignoreWarnings;
        }

        public event EventHandler<Purpose> Completed;

        public event EventHandler<LoggableEventArgs> Logged;

        public event EventHandler InteractionRequired;

        public abstract string Name { get; }

        protected bool WaitForUserInput { get; }

        protected bool IgnoreWarnings { get; }

        /// <summary>
        /// The host's shutdown of a running activity is not rebuilt, so this stays false.
        /// </summary>
        protected bool Terminating { get; }

        public void Reset()
        {
            _interactionCompleted.Reset();
            ResetActivity();
        }

        public void Run()
        {
            RunActivity();
        }

        /// <summary>
        /// The user has answered; the content holds the answer.
        /// </summary>
        public void CompleteInteraction()
        {
            _interactionCompleted.Set();
        }

        protected abstract void ResetActivity();

        protected abstract void RunActivity();

        protected void InvokeDone(Purpose purpose)
        {
            Completed?.Invoke(this, purpose);
        }

        /// <summary>
        /// Without user input the step fails; with it, the user's answer ends the workflow.
        /// </summary>
        protected void FinishAsUnsuccessful()
        {
            if (WaitForUserInput)
            {
                WaitForUserToCompleteInteraction();
                InvokeDone(new CancelPurpose());
            }
            else
            {
                InvokeDone(new FailurePurpose());
            }
        }

        protected void WaitForUserToCompleteInteraction()
        {
            InteractionRequired?.Invoke(this, EventArgs.Empty);
            _interactionCompleted.Wait();
            _interactionCompleted.Reset();
        }

        protected void InvokeLoggableEvent(string message, LoggableEventArgs.Levels level = LoggableEventArgs.Levels.Information,
            LoggableEventArgs.Type type = LoggableEventArgs.Type.General)
        {
            Logged?.Invoke(this, new LoggableEventArgs(message, DateTime.Now, level, type));
        }
    }

    public class LoggableEventArgs : System.EventArgs
    {
        public enum Levels
        {
            Information,
            Warning,
            Error,
            High,
            Low
        }

        public enum Type
        {
            General,
            LogOnly,
            MainActivity,
            NodeStatus
        }

        public LoggableEventArgs(string message, DateTime time, Levels level, Type type = Type.General)
        {
            Message = message;
            Level = level;
            LogType = type;
        }

        public string Message { get; }

        public Levels Level { get; }

        public Type LogType { get; }
    }

    public enum ExitCode
    {
        Success,
        Failure,
        CommunicationInitializationFailed,
        CommunicationFinalizationFailed,
        DeviceNotPresent,
        FailureToResetShortAddress,
        IdenticalTestDeviceDifferent
    }

    public enum ActivityComponentErrorCode
    {
        Success,
        DatabaseFileCorruptedFailure,
        DeviceLayerAddressingCommFailure,
        DeviceLayerUnsupportedVersionFailure,
        DeviceLayerUnsupportedDeviceFailure,
        DeviceLayerNoDeviceFoundFailure
    }

    public enum UserAction
    {
        Accept,
        Cancel,
        SettingsChanged
    }
}
