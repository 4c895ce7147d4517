/*
 * Event data that copies every value from the updater's step callback object when constructed, so
 * handlers read a fixed snapshot rather than the live COM object.
 */
using System;
using ZuneWmduLib;

namespace WPDeviceUpdater
{
    public class UpdateEventArgs : EventArgs
    {
        string name;
        string description;
        string text;
        uint currentStep;
        uint stepCount;
        uint progress;
        int isStepCancellable;
        int isProgressAvailable;

        public UpdateEventArgs(IFirmwareUpdateCallbackData callbackData)
        {
            callbackData.GetStepName(ref name);
            callbackData.GetStepDescription(ref description);
            callbackData.GetStepText(ref text);
            // One call fills both the current step number and the total step count.
            callbackData.GetStepCount(ref currentStep, ref stepCount);
            callbackData.GetStepProgress(ref progress);
            callbackData.IsStepCancellable(ref isStepCancellable);
            callbackData.IsStepProgressAvailable(ref isProgressAvailable);
        }

        public string Name { get { return name; } }
        public string Description { get { return description; } }
        public string Text { get { return text; } }
        public int CurrentStep { get { return (int)currentStep; } }
        public int StepCount { get { return (int)stepCount; } }
        public int Progress { get { return (int)progress; } }
        /// <summary>
        /// Only the exact value 1 reads as true; any other number reads as false.
        /// </summary>
        public bool IsStepCancellable { get { return isStepCancellable == 1; } }
        public bool IsProgressAvailable { get { return isProgressAvailable == 1; } }
    }
}
