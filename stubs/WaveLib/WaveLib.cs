// Stand-in for the host's WaveLib recording library: the recording session the host keeps for a
// call, and the delegates of its recording and playback events.
namespace WaveLib
{
	public enum RecordState { Stopped, Recording, Paused }

	public class RecordingSession
	{
		public int Track { get; set; }
		public string FileName { get; set; }
		public RecordState State { get; set; }
	}

	public class AudioEventData
	{
		public int Track { get; set; }
		public string Filename { get; set; }
	}

	public delegate void PlaybackChanged(string filename);
	public delegate void RecordingStateChanged(RecordingSession session);
	public delegate void RecordingSaved(AudioEventData e);
}
