/*
 * Declares what a connector must provide to CRM integration code. It raises events when playback
 * opens or closes and when recording starts, pauses, resumes, stops or is saved. It exposes
 * read-only state for the current call, device, extension, license and telephony features, along
 * with the ContactMapper in use and the recording session. Its methods dial, conference, transfer,
 * drop, answer, hold and unhold calls. MainForm is the only member a caller can set.
 */
using CtiClientCommon;
using RPApi;
using System.Windows.Forms;
using WaveLib;

namespace CrmIntegration
{
    public interface ICrmConnector
    {
        event PlaybackChanged OnPlaybackOpened;
        event PlaybackChanged OnPlaybackClosed;
        /// <summary>
        /// Pause, resume, start and stop share the RecordingStateChanged delegate type, while a
        /// completed save is reported through RecordingSaved instead.
        /// </summary>
        event RecordingStateChanged OnRecordingPause;
        event RecordingStateChanged OnRecordingResume;
        event RecordingSaved OnRecordingSaved;
        event RecordingStateChanged OnRecordingStart;
        event RecordingStateChanged OnRecordingStop;

        CallDescriptor ActiveCall { get; }
        CallEntryList CallEntries { get; }
        CallLog CallLog { get; }
        CallDescriptorList Calls { get; }
        CallDescriptor CurrentCall { get; }
        DeviceDescriptor CurrentDevice { get; }
        CallTableEntry CurrentEntry { get; }
        string CurrentExtension { get; }
        LicenseMode CurrentLicense { get; }
        TelephonyFeatures CurrentMask { get; }
        int DialPlanLength { get; }
        bool IsJapan { get; }
        bool IsSipOnly { get; }
        bool HasCollaboration { get; }
        bool DestinationActive { get; }

        void Log(string msg);

        ContactMapper Crm { get; }
        RecordingSession CurrentSession { get; }
        bool IsRecording { get; }
        bool PlaybackInProgress { get; }
        PopSettings ScreenPopSettings { get; }
        RPCtiDevice Provider { get; }

        /// <summary>
        /// get/set the main form
        /// </summary>
        Form MainForm { get; set; }

        void InitiateDial(string number);

        void InitiateConference(string dest);

        void InitiateTransfer(string dest, bool blind);

        void HandleDrop();
        /// <summary>
        /// Overload that names the call to drop, alongside the parameterless form.
        /// </summary>
        void HandleDrop(CallDescriptor cd);

        void NewCall();

        /// <summary>
        /// The argument is typed object rather than CallDescriptor, so the compiler does not check
        /// what callers pass here or to ProcessHold.
        /// </summary>
        void ProcessAnswer(object cd);

        void ProcessHold(object cd);

        bool RegisterHotKey(Keys hotkey);

        void UnholdCall(CallDescriptor cd);

        void VoiceMailTransfer(string mailbox);

        bool PlaybackShow(string wave, string title);

        /// <summary>
        /// toggle recording on the current calls
        /// </summary>
        void ToggleRecording(bool auto);

        CallDescriptor FindOfferingCall();
    }
}
