internal static class TimingExtensions {
	/// <summary>
	/// The primary start and end take precedence. A negative value means unset. If neither pair is
	/// complete, the result is 0.
	/// </summary>
	internal static long GetDuration(this TimedSample sample) {
		var start = sample.GetVideoStart();
		var end = sample.GetVideoEnd();
		var alternateStart = sample.GetAudioStart();
		var alternateEnd = sample.GetAudioEnd();
		if (start >= 0 && end >= 0) { return end - start; }
		if (alternateStart >= 0 && alternateEnd >= 0) { return alternateEnd - alternateStart; }
		return 0;
	}
}
