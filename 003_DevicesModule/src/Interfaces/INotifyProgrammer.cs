/*
 * Adds to the device programmer contract disposal, calls to pause and resume updates, a way to set
 * a notification email address, and events that report added build steps and pause-state changes.
 */
using System;
using System.Collections.Generic;
using Devices.Communication.Interfaces.Toolkit;
using Devices.Communication.Toolkit.DeviceProgrammer;

namespace DevicesModule.Interfaces
{
    public delegate void StepsAdded(IEnumerable<BuildStep> addedSteps);
    /// <summary>
    /// The handler gets one flag, named running, describing the update state.
    /// </summary>
    public delegate void UpdatePause(bool running);

    public interface INotifyProgrammer : IProgrammer, IDisposable
    {
        void PauseUpdate();
        void ResumeUpdate();
        event StepsAdded BuildStepsAdded;
        event UpdatePause UpdatePaused;
        void SetNotificationEmail(string email);
    }
}
