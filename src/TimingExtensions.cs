internal static class TimingExtensions {
	/// <summary>
	/// The video start and end take precedence over the audio ones. A negative value means unset.
	/// If neither pair is complete, the result is 0.
	/// </summary>
	internal static long GetDuration(this TimedSample sample) {
		var videoStart = sample.GetVideoStart();
		var videoEnd = sample.GetVideoEnd();
		var audioStart = sample.GetAudioStart();
		var audioEnd = sample.GetAudioEnd();
		if (videoStart >= 0 && videoEnd >= 0) { return videoEnd - videoStart; }
		if (audioStart >= 0 && audioEnd >= 0) { return audioEnd - audioStart; }
		return 0;
	}
}
