/*
 * Records one HTTP media stream into a series of segment files, each written by an FlvWriter from
 * records that a PacketReader pulls off the response stream. Main checks the launch options and
 * the parent process, sets up cancel paths, then runs one loop that reads a record, adjusts its
 * timestamps, caches header records and either writes the record or closes the current segment. A
 * closed segment leaves any record that must open the next file in pendingRecord, and the next
 * pass opens a new file, replays the cached headers and writes that record first. The static flags
 * let the Escape watcher thread and OnProcessEvent stop the loop and wait for cleanup before they
 * exit the process.
 */
using System;
using System.IO;
using System.Net;
using System.Web;
using System.Text;
using System.Threading;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Security;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Web.Script.Serialization;


/// <summary>
/// Holds no instance state: Main, the event handler, the certificate callback and MergeFiles are
/// all static, and they share the static fields below across the main thread, the Escape watcher
/// thread and whatever thread calls OnProcessEvent.
/// </summary>
internal sealed class Downloader
{
    /// <summary>
    /// No caller in this class creates an instance; all work runs through the static members.
    /// </summary>
    public Downloader()
    {
    }

    /// <summary>
    /// Set only once the stream URL and output path are both present, so the elapsed time printed
    /// near the end of Main appears only for a download that actually started; MinValue means it
    /// never started.
    /// </summary>
    private static DateTime startTime = DateTime.MinValue;
    /// <summary>
    /// Throttles the progress line: the write path prints only when more than 350 ms have passed
    /// since this value, and the final summary also updates it.
    /// </summary>
    private static DateTime lastProgressTime = DateTime.MinValue;
    /// <summary>
    /// Tri-state flag read by both cancel paths: null before the read loop first runs, true from
    /// the first loop pass until cleanup ends, and false after the response, response stream and
    /// raw copy are closed. Cancel handlers wait only while it is exactly true, so a null value
    /// lets them exit at once.
    /// </summary>
    private static bool? isDownloading = null;

    /// <summary>
    /// Set by the Escape watcher or by OnProcessEvent; the retry loop, the read loop and the final
    /// status all check it, and together with an IOException it marks a read that failed because
    /// the response was closed on purpose.
    /// </summary>
    private static bool cancelRequested = false;
    /// <summary>
    /// Lets the cancel paths close the live response from another thread, which makes a blocked
    /// read on the response stream fail and end the read loop.
    /// </summary>
    private static HttpWebResponse activeResponse = null;

    // Entry point
    private static void Main(string[] args)
    {
        // Every stage below has its own try block so a failing stage logs a line and lets later
        // stages run; this outer catch only reports what slips through, and Main then returns
        // without an exit code.
        try
        {
            // Prints the assembly version as major, minor and build, then a second fixed line; any
            // failure here is logged and ignored.
            try
            {
                Version version = Assembly.GetExecutingAssembly().GetName().Version;
                ErrorReporter2.WriteLine(String.Format(ResourceStrings.GetString(-1150862683), version.Major, version.Minor, version.Build));

                ErrorReporter2.WriteLine(ResourceStrings.GetString(-1150862769));
            }
            catch (Exception versionError)
            {
                try { ErrorReporter2.WriteLine(String.Format(ResourceStrings.GetString(-1150862636), versionError.Message)); }
                catch { }
            }

            ErrorReporter2.WriteLine(String.Empty);
            // Arguments must be parsed before anything below reads LaunchOptions; a parse error is
            // logged, and the getters then return whatever they hold.
            try { LaunchOptions.ParseArguments(args); }
            catch (Exception argumentError) { try { ErrorReporter2.WriteLine(String.Format(ResourceStrings.GetString(-1150862636), argumentError.Message)); } catch { } }

            try
            {
                // Restricts the process to the lowest processors by mask, about three quarters of
                // them: 0xFFFFFF allows processors 0 to 23, 0x1FFFFF 0 to 20, 0x3FFFF 0 to 17,
                // 0xFFF 0 to 11, 0x1FF 0 to 8, 0x3F 0 to 5 and 0x7 0 to 2. With 10 processors the
                // 8-or-more branch applies and processors 0 to 5 are used; below 4 processors the
                // affinity is left unchanged.
                Process currentProcess = Process.GetCurrentProcess();
                if (currentProcess != null)
                {
                    int processorCount = Environment.ProcessorCount;

                    if (processorCount >= 32) currentProcess.ProcessorAffinity = (IntPtr)16777215; //0xFFFFFF;
                    else if (processorCount >= 28) currentProcess.ProcessorAffinity = (IntPtr)2097151;  // 0x1FFFFF;
                    else if (processorCount >= 24) currentProcess.ProcessorAffinity = (IntPtr)262143; // 0x3FFFF;
                    else if (processorCount >= 16) currentProcess.ProcessorAffinity = (IntPtr)4095; //0xFFF;
                    else if (processorCount >= 12) currentProcess.ProcessorAffinity = (IntPtr)511; //0x1FF;
                    else if (processorCount >= 8) currentProcess.ProcessorAffinity = (IntPtr)63; //0x3F;
                    else if (processorCount >= 4) currentProcess.ProcessorAffinity = (IntPtr)7; // 0x7;
                }
            }
            catch (Exception affinityError) { ErrorReporter2.WriteLine(String.Format(ResourceStrings.GetString(-1150862824), affinityError.Message)); }

            // The handler is added with +=, so it joins any callback already registered; the
            // method it points to accepts a certificate only when there are no policy errors.
            System.Net.ServicePointManager.ServerCertificateValidationCallback += new System.Net.Security.RemoteCertificateValidationCallback(ValidateServerCertificate);

            // Any exception from enabling the newer TLS protocols is ignored, and requests then
            // use the protocols already in effect.
            try { TlsConfigurator.EnableModernTls(); }
            catch { }

            try
            {
                // When GetCompress() is true the whole parent check is skipped. Otherwise each
                // failed step exits with its own code: 101 when GetWorkerCount() is zero or less,
                // 102 when GetLabel() is empty, 103 when no process has that id, 104 when its name
                // cannot be read, 402 or 403 for a label mismatch, and 500 when an exception
                // escapes the checks.
                if (!LaunchOptions.GetCompress())
                {
                    if (LaunchOptions.GetWorkerCount() > 0)
                    {
                        if (!String.IsNullOrEmpty(LaunchOptions.GetLabel()))
                        {
                            Process parentProcess = null;
                            // GetWorkerCount() is used here as a process id; GetProcessById throws
                            // when no such process runs, which leaves parentProcess null and leads
                            // to exit code 103.
                            try { parentProcess = Process.GetProcessById(LaunchOptions.GetWorkerCount()); }
                            catch { }

                            if (parentProcess != null)
                            {
                                string parentName = null;
                                try { parentName = parentProcess.ProcessName; }
                                catch { }

                                if (!String.IsNullOrEmpty(parentName))
                                {
                                    // The expected token is the text digest from
                                    // HashHelper.ComputeTextMd5 of a resource format filled with
                                    // the parent's process name and this process's name,
                                    // upper-cased so it can be compared with the upper-cased,
                                    // trimmed label.
                                    string expectedToken = HashHelper.ComputeTextMd5(String.Format(ResourceStrings.GetString(-1150862378), parentName, Process.GetCurrentProcess().ProcessName)).ToUpper();
                                    // The label must first equal one of two fixed resource values
                                    // and then also equal the computed token; a label equal to a
                                    // fixed value but not to the token exits with 403.
                                    if (LaunchOptions.GetLabel().Trim().ToUpper() == ResourceStrings.GetString(-1150862376))
                                    {
                                        if (LaunchOptions.GetLabel().Trim().ToUpper() != expectedToken)
                                        {
                                            try { ErrorReporter2.WriteLine(ResourceStrings.GetString(-1150862463)); }
                                            catch { }
                                            Environment.Exit(403);
                                        }
                                    }
                                    else if (LaunchOptions.GetLabel().Trim().ToUpper() == ResourceStrings.GetString(-1150862490))
                                    {
                                        if (LaunchOptions.GetLabel().Trim().ToUpper() != expectedToken)
                                        {
                                            try { ErrorReporter2.WriteLine(ResourceStrings.GetString(-1150862463)); }
                                            catch { }
                                            Environment.Exit(403);
                                        }
                                    }
                                    else
                                    {
                                        // A label that matches neither fixed value exits with 402
                                        // before any token comparison.
                                        try { ErrorReporter2.WriteLine(ResourceStrings.GetString(-1150862577)); }
                                        catch { }
                                        Environment.Exit(402);
                                    }
                                }
                                else
                                {
                                    try { ErrorReporter2.WriteLine(ResourceStrings.GetString(-1150863132)); }
                                    catch { }
                                    Environment.Exit(104);
                                }
                            }
                            else
                            {
                                try { ErrorReporter2.WriteLine(ResourceStrings.GetString(-1150863175)); }
                                catch { }
                                Environment.Exit(103);
                            }
                        }
                        else
                        {
                            try { ErrorReporter2.WriteLine(ResourceStrings.GetString(-1150863330)); }
                            catch { }
                            Environment.Exit(102);
                        }
                    }
                    else
                    {
                        try { ErrorReporter2.WriteLine(ResourceStrings.GetString(-1150862861)); }
                        catch { }
                        Environment.Exit(101);
                    }
                }
            }
            catch (Exception checkError)
            {
                try { ErrorReporter2.WriteLine(String.Format(ResourceStrings.GetString(-1150862636), checkError.Message)); }
                catch { }

                // Any exception inside the parent check ends the process with 500 instead of going
                // on unchecked.
                Environment.Exit(500);
            }

            try
            {
                // With a positive GetWorkerCount() and tracing enabled, OnProcessEvent is handed
                // to Tracer.ReceiveMessages, so a matching incoming message can cancel the
                // download from outside.
                if (LaunchOptions.GetWorkerCount() > 0 && Tracer.IsEnabled())
                {
                    Tracer.ReceiveMessages(LaunchOptions.GetWorkerCount(), OnProcessEvent);
                }
            }
            catch (Exception eventError)
            {
                try { ErrorReporter2.WriteLine(String.Format(ResourceStrings.GetString(-1150862636), eventError.Message)); }
                catch { }
            }

            try
            {
                if (LaunchOptions.GetWatchEscape())
                {
                    // Polls the console every 100 ms on its own thread; only the Escape key acts,
                    // and every other key is read and dropped. Exceptions inside a poll are
                    // swallowed so the loop keeps going.
                    Thread keyWatcher = new Thread(delegate()
                    {
                        try
                        {
                            while (true)
                            {
                                System.Threading.Thread.Sleep(100);

                                try
                                {
                                    if (Console.KeyAvailable)
                                    {
                                        ConsoleKeyInfo keyInfo = Console.ReadKey(true);
                                        if (keyInfo.Key == ConsoleKey.Escape)
                                        {
                                            cancelRequested = true;
                                            // Closing the shared response unblocks a read that is
                                            // waiting on the network, so the main loop sees an
                                            // IOException and goes to cleanup.
                                            if (activeResponse != null)
                                            {
                                                try
                                                {
                                                    activeResponse.Close();
                                                    activeResponse.Dispose();
                                                }
                                                catch { }
                                            }

                                            // Waits up to 150 times 100 ms, 15 seconds, for the
                                            // main thread to finish cleanup and set isDownloading
                                            // to something other than true, then exits with code 0
                                            // whether or not it finished.
                                            for (int waitIndex = 0; waitIndex < 150; waitIndex++)
                                            {
                                                if (isDownloading == true) System.Threading.Thread.Sleep(100);
                                                else break;
                                            }
                                            Environment.Exit(0);
                                        }
                                    }
                                }
                                catch { }
                            }
                        }
                        catch { }
                    });
                    // As a background thread the watcher does not keep the process alive after
                    // Main returns.
                    keyWatcher.IsBackground = true;
                    keyWatcher.Start();
                }
            }
            catch { }

            // A download runs only when both the stream URL and the output path are set; a missing
            // URL or a missing path each logs its own line instead.
            if (!String.IsNullOrEmpty(LaunchOptions.GetStreamUrl()))
            {
                if (!String.IsNullOrEmpty(LaunchOptions.GetOutputPath()))
                {
                    startTime = DateTime.Now;
                    Stream rawStream = null;
                    HttpWebResponse response = null;
                    Stream responseStream = null;
                    // Up to three request attempts with a one-second pause after the first two
                    // failures, none after the third. A cancel request stops retrying, and if
                    // every attempt fails the response stays null and the read stage is skipped.
                    for (int attempt = 0; attempt < 3; attempt++)
                    {
                        try
                        {
                            if (cancelRequested) break;

                            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(LaunchOptions.GetStreamUrl());
                            // Method, Accept and User-Agent come from resource defaults unless the
                            // options supply Accept or User-Agent; Referer and the two extra
                            // headers are sent only when their options are set.
                            request.Method = ResourceStrings.GetString(-1150863032);

                            if (!String.IsNullOrEmpty(LaunchOptions.GetAccept())) request.Accept = LaunchOptions.GetAccept();
                            else request.Accept = ResourceStrings.GetString(-1150863010);

                            if (!String.IsNullOrEmpty(LaunchOptions.GetUserAgent())) request.UserAgent = LaunchOptions.GetUserAgent();
                            else request.UserAgent = ResourceStrings.GetString(-1150861600);

                            if (!String.IsNullOrEmpty(LaunchOptions.GetReferer())) request.Referer = LaunchOptions.GetReferer();
                            if (!String.IsNullOrEmpty(LaunchOptions.GetFirstExtraHeader())) request.Headers.Add(ResourceStrings.GetString(-1150861734), LaunchOptions.GetFirstExtraHeader());

                            if (!String.IsNullOrEmpty(LaunchOptions.GetSecondExtraHeader())) request.Headers.Add(ResourceStrings.GetString(-1150861715), LaunchOptions.GetSecondExtraHeader());

                            // The first attempt that gets a response leaves the loop at once; a
                            // failed GetResponse throws, so the catch below logs it and decides
                            // whether to retry.
                            response = (HttpWebResponse)request.GetResponse();

                            break;
                        }
                        catch (Exception requestError)
                        {
                            try { ErrorReporter2.WriteLine(String.Format(ResourceStrings.GetString(-1150862636), requestError.Message)); }
                            catch { }

                            if (cancelRequested) break;

                            if (attempt < 2)
                            {
                                Thread.Sleep(1000);
                            }
                        }
                    }

                    try
                    {
                        if (response != null)
                        {
                            // Published before reading starts so a cancel handler can close it;
                            // until this point a cancel only sets the flag.
                            activeResponse = response;

                            responseStream = response.GetResponseStream();
                            // Every read from the stream is bounded by the configured timeout; a
                            // read that runs past it throws, which ends the read loop through its
                            // catch.
                            responseStream.ReadTimeout = LaunchOptions.GetTimeoutMilliseconds();

                            // With GetRawCopy() on, a raw copy file sits next to the output, named
                            // by a resource format from the output file name. If the file cannot
                            // be created the error is ignored and rawStream stays null, which
                            // PacketReader receives as its second argument.
                            if (LaunchOptions.GetRawCopy())
                            {
                                try
                                {
                                    string rawPath = Path.Combine(Path.GetDirectoryName(LaunchOptions.GetOutputPath()), String.Format(ResourceStrings.GetString(-1150861817), Path.GetFileNameWithoutExtension(LaunchOptions.GetOutputPath())));

                                    string rawDirectory = Path.GetDirectoryName(rawPath);
                                    if (!String.IsNullOrEmpty(rawDirectory) && !Directory.Exists(rawDirectory))
                                    {
                                        Directory.CreateDirectory(rawDirectory);
                                    }

                                    rawStream = new FileStream(rawPath, FileMode.Create, FileAccess.Write, FileShare.Read);
                                }
                                catch { }
                            }

                            // Reset detection state: sample holds the current run of rising
                            // timestamps and samples keeps every finished run, so a stream whose
                            // timestamps keep jumping backwards can be detected and stopped.
                            List<TimedSample> samples = new List<TimedSample>();
                            TimedSample sample = new TimedSample();

                            // Counts video sequence headers seen across the whole download, not
                            // per segment; its value minus one numbers the header info files.
                            int headerCount = 0;

                            Exception lastError = null;

                            PacketReader reader = new PacketReader(responseStream, rawStream);
                            // Starts at -1 so the first new segment gets index 0 and keeps the
                            // plain output path.
                            int segmentIndex = -1;
                            string segmentPath = null;
                            // Running totals of finished segments only; the open writer's own
                            // length and elapsed time are added to them when progress is shown and
                            // when a segment closes.
                            long totalElapsedMs = 0;
                            long totalBytes = 0;
                            // Timestamp of the last media record, used both for the gap test and
                            // as the timestamp given to headers replayed into a new segment.
                            uint lastTimestamp = 0;
                            FlvWriter writer = null;
                            FileStream segmentStream = null;

                            // Latest metadata, audio header and video header records, kept across
                            // segments so each new file can start with them.
                            RecordHeader metaDataRecord = new RecordHeader();
                            RecordHeader audioHeaderRecord = new RecordHeader();
                            RecordHeader videoHeaderRecord = new RecordHeader();
                            // A record that must be written before any new read; it is set when a
                            // segment closes on that record and cleared once it is written.
                            RecordHeader pendingRecord = new RecordHeader();

                            // One record is handled per pass. The loop ends on end of stream, on
                            // cancel, on any exception, or on one of the stop conditions below:
                            // too many timestamp resets, audio or video disabled, or a long sync
                            // wait.
                            while (true)
                            {
                                try
                                {
                                    if (cancelRequested) break;

                                    lastError = null;
                                    // Set on every pass, so a cancel handler keeps waiting until
                                    // the cleanup after the loop sets it to false.
                                    isDownloading = true;

                                    // A null writer means no segment is open: at the start, or
                                    // after a segment was closed on the previous pass. The next
                                    // file is created here before any record is written.
                                    if (writer == null)
                                    {
                                        segmentIndex++;

                                        segmentPath = LaunchOptions.GetOutputPath();
                                        // Later segments are named by a resource format from the
                                        // output name, the index padded to two digits and the
                                        // extension, so index 3 gives 03 and index 100 gives 100,
                                        // since PadLeft never cuts.
                                        if (segmentIndex > 0) segmentPath = Path.Combine(Path.GetDirectoryName(LaunchOptions.GetOutputPath()), String.Format(ResourceStrings.GetString(-1150861804), Path.GetFileNameWithoutExtension(LaunchOptions.GetOutputPath()), segmentIndex.ToString().PadLeft(2, '0'), Path.GetExtension(LaunchOptions.GetOutputPath())));

                                        string segmentDirectory = Path.GetDirectoryName(segmentPath);
                                        if (!String.IsNullOrEmpty(segmentDirectory) && !Directory.Exists(segmentDirectory))
                                        {
                                            Directory.CreateDirectory(segmentDirectory);
                                        }

                                        // FileMode.Create overwrites a file of the same name;
                                        // FileShare.Read lets other processes read the segment
                                        // while it is written.
                                        segmentStream = new FileStream(segmentPath, FileMode.Create, FileAccess.ReadWrite, FileShare.Read);

                                        writer = new FlvWriter(segmentStream, LaunchOptions.GetRelativeTimestamps(), LaunchOptions.GetReorderWindow(), LaunchOptions.GetReorderWindowSize());
                                        // The writer gets the relative-timestamp and reorder
                                        // options and then writes the file header returned by
                                        // reader.ReadHeader().
                                        writer.WriteFileHeader(reader.ReadHeader());

                                        // Replays the last metadata record, stamped with
                                        // lastTimestamp and with its payload header rebuilt, so
                                        // every segment after the first starts with metadata; the
                                        // first segment has none yet and skips this.
                                        if (metaDataRecord.Payload != null && metaDataRecord.Payload.Length > 0 && metaDataRecord.Kind == ItemKind.MetaData)
                                        {
                                            metaDataRecord.Timestamp = lastTimestamp;
                                            metaDataRecord.UpdatePayloadHeader();
                                            writer.WriteTag(ref metaDataRecord);
                                        }

                                        if (audioHeaderRecord.Kind == ItemKind.AUDIO_FRAME && (audioHeaderRecord.Flags & ItemFlags.AUDIO_FRAME_AUDIO_HEADER) == ItemFlags.AUDIO_FRAME_AUDIO_HEADER && audioHeaderRecord.Payload != null && audioHeaderRecord.Payload.Length > 0)
                                        {
                                            audioHeaderRecord.Timestamp = lastTimestamp;
                                            audioHeaderRecord.UpdatePayloadHeader();
                                            writer.CacheAudioHeader(ref audioHeaderRecord);
                                            // Written ahead as well: the writer takes no key frame before an audio header is out.
                                            writer.WriteTag(ref audioHeaderRecord);
                                        }

                                        // The video header is only cached in the writer, not
                                        // written here, unlike the audio header above.
                                        if (videoHeaderRecord.Kind == ItemKind.VIDEO_FRAME && (videoHeaderRecord.Flags & ItemFlags.VIDEO_FRAME_AVC_HEADER) == ItemFlags.VIDEO_FRAME_AVC_HEADER && videoHeaderRecord.Payload != null && videoHeaderRecord.Payload.Length > 0)
                                        {
                                            videoHeaderRecord.Timestamp = lastTimestamp;
                                            videoHeaderRecord.UpdatePayloadHeader();
                                            writer.CacheVideoHeader(ref videoHeaderRecord);
                                        }

                                        int startedIndex = segmentIndex;
                                        // File names in log lines and parent messages are sent as
                                        // Base64 of their UTF-8 bytes.
                                        string startedName = Convert.ToBase64String(Encoding.UTF8.GetBytes(Path.GetFileName(segmentPath)));
                                        ErrorReporter2.WriteLine(String.Format(ResourceStrings.GetString(-1150861789), ResourceStrings.GetString(-1150862601), startedIndex, startedName));

                                        try
                                        {
                                            if (LaunchOptions.GetNotifyParent())
                                            {
                                                // Queued on the thread pool so the read loop does
                                                // not wait for the parent's reply; startedIndex and
                                                // startedName are fresh locals in this block, so the
                                                // queued delegate sees this segment's values even
                                                // after segmentIndex moves on.
                                                ThreadPool.QueueUserWorkItem(delegate(object state)
                                                {
                                                    try
                                                    {
                                                        ProcessIdentity message = new ProcessIdentity(null, true);
                                                        message.SetName(ResourceStrings.GetString(-1150861778));
                                                        message.SetArguments(new string[] { startedIndex.ToString(), startedName, ResourceStrings.GetString(-1150861701) });

                                                        string reply = null;
                                                        Tracer.TrySendMessage(LaunchOptions.GetWorkerCount(), message, out reply);
                                                    }
                                                    catch { }
                                                });
                                            }
                                        }
                                        catch { }
                                    }

                                    // A record carried over from a closed segment is written as
                                    // the first tag after the replayed headers, and this pass
                                    // reads nothing new.
                                    if (pendingRecord.Payload != null && pendingRecord.Payload.Length > 0)
                                    {
                                        writer.WriteTag(ref pendingRecord);
                                        pendingRecord = new RecordHeader();
                                    }
                                    else
                                    {
                                        bool? readState = null;
                                        // readState null means no usable record; true marks end of
                                        // stream after this record is handled, and false means a
                                        // record was read and the stream goes on.
                                        RecordHeader record = reader.ReadRecord(out readState);
                                        if (readState != null && record.Payload != null)
                                        {
                                            // This shifts audio timestamps by the priority option,
                                            // clamped at 0. Example: timestamp 500 with -800 becomes
                                            // 0. Records at timestamp 0 are left unchanged.
                                            if (LaunchOptions.GetAudioShift() != 0)
                                                if (record.Kind == ItemKind.AUDIO_FRAME && record.Timestamp > 0)
                                                {
                                                    var adjustedTimestamp = record.Timestamp + LaunchOptions.GetAudioShift();
                                                    if (adjustedTimestamp < 0) adjustedTimestamp = 0;

                                                    // The new value is converted back into the record's
                                                    // timestamp, and the payload header is rewritten to
                                                    // match it.
                                                    record.Timestamp = NumberConverter.Convert(adjustedTimestamp.ToString(), 0u);
                                                    record.UpdatePayloadHeader();
                                                }

                                            // The video shift works like the audio shift above:
                                            // only video frames with a nonzero timestamp move, and
                                            // a result below zero is clamped to 0.
                                            if (LaunchOptions.GetVideoShift() != 0)
                                                if (record.Kind == ItemKind.VIDEO_FRAME && record.Timestamp > 0)
                                                {
                                                    var adjustedTimestamp = record.Timestamp + LaunchOptions.GetVideoShift();
                                                    if (adjustedTimestamp < 0) adjustedTimestamp = 0;

                                                    record.Timestamp = NumberConverter.Convert(adjustedTimestamp.ToString(), 0u);
                                                    record.UpdatePayloadHeader();
                                                }

                                            // With reset detection on, each video frame and each
                                            // audio frame extends a run while its timestamp does
                                            // not fall. A fall closes the run and starts a new
                                            // one, and many short runs in a row stop the download.
                                            if (LaunchOptions.GetDetectReset())
                                            {
                                                sample.SetSampleCount(sample.GetSampleCount() + 1);

                                                if (record.Kind == ItemKind.VIDEO_FRAME)
                                                {
                                                    // Video frames count when they carry the AVC NALU
                                                    // flag or lack the H263 flag, but never when they
                                                    // are sequence headers, whose timestamps may be
                                                    // reset without a real jump.
                                                    if ((record.Flags & ItemFlags.VIDEO_FRAME_AVC_NALU) == ItemFlags.VIDEO_FRAME_AVC_NALU || (record.Flags & ItemFlags.VIDEO_FRAME_H263) == 0)
                                                        if ((record.Flags & ItemFlags.VIDEO_FRAME_AVC_HEADER) != ItemFlags.VIDEO_FRAME_AVC_HEADER)
                                                        {
                                                            // A negative start or end marks a run that has no
                                                            // video timestamp yet, so the first frame sets both
                                                            // ends.
                                                            if (sample.GetVideoStart() < 0 || sample.GetVideoEnd() < 0)
                                                            {
                                                                sample.SetVideoEnd(record.Timestamp);
                                                                sample.SetVideoStart(record.Timestamp);
                                                            }
                                                            else if (sample.GetVideoEnd() <= record.Timestamp)
                                                            {
                                                                sample.SetVideoEnd(record.Timestamp);
                                                            }
                                                            else
                                                            {
                                                                // A timestamp lower than the run's end closes the
                                                                // run. For example, frames at 1000, 2000 and then
                                                                // 500 close a run of 1000 to 2000 and start a new
                                                                // one at 500.
                                                                samples.Add(sample);
                                                                sample = new TimedSample();
                                                                sample.SetVideoStart(record.Timestamp);
                                                                sample.SetVideoEnd(record.Timestamp);

                                                                int resetCount = 0;
                                                                // Once more than 100 runs exist, the code counts
                                                                // back from the newest run and stops at the first
                                                                // one longer than 30,000 ms. If the 100 or more
                                                                // newest runs are all that short, it logs the count
                                                                // and stops downloading.
                                                                if (samples.Count > 100)
                                                                {
                                                                    for (int sampleIndex = samples.Count - 1; sampleIndex >= 0; sampleIndex--)
                                                                    {
                                                                        if (TimingExtensions.GetDuration(samples[sampleIndex]) > 30 * 1000) break;
                                                                        resetCount++;
                                                                    }
                                                                }

                                                                if (resetCount >= 100)
                                                                {
                                                                    try { ErrorReporter2.WriteLine(String.Format(ResourceStrings.GetString(-1150861349), resetCount)); }
                                                                    catch { }

                                                                    break;
                                                                }
                                                            }
                                                        }
                                                }

                                                // Audio frames follow the same run rules as video
                                                // frames: data frames or frames without the
                                                // Nellymoser flag count, audio headers do not, and
                                                // both kinds share the same sample and samples list.
                                                if (record.Kind == ItemKind.AUDIO_FRAME)
                                                {
                                                    if ((record.Flags & ItemFlags.AUDIO_FRAME_AUDIO_DATA) == ItemFlags.AUDIO_FRAME_AUDIO_DATA || (record.Flags & ItemFlags.AUDIO_FRAME_NELLYMOSER) == 0)
                                                        if ((record.Flags & ItemFlags.AUDIO_FRAME_AUDIO_HEADER) != ItemFlags.AUDIO_FRAME_AUDIO_HEADER)
                                                        {
                                                            if (sample.GetAudioStart() < 0 || sample.GetAudioEnd() < 0)
                                                            {
                                                                sample.SetAudioEnd(record.Timestamp);
                                                                sample.SetAudioStart(record.Timestamp);
                                                            }
                                                            else if (sample.GetAudioEnd() <= record.Timestamp)
                                                            {
                                                                sample.SetAudioEnd(record.Timestamp);
                                                            }
                                                            else
                                                            {
                                                                samples.Add(sample);
                                                                sample = new TimedSample();
                                                                sample.SetAudioStart(record.Timestamp);
                                                                sample.SetAudioEnd(record.Timestamp);

                                                                int resetCount = 0;
                                                                if (samples.Count > 100)
                                                                {
                                                                    for (int sampleIndex = samples.Count - 1; sampleIndex >= 0; sampleIndex--)
                                                                    {
                                                                        if (TimingExtensions.GetDuration(samples[sampleIndex]) > 30 * 1000) break;
                                                                        resetCount++;
                                                                    }
                                                                }

                                                                if (resetCount >= 100)
                                                                {
                                                                    try { ErrorReporter2.WriteLine(String.Format(ResourceStrings.GetString(-1150861396), resetCount)); }
                                                                    catch { }

                                                                    break;
                                                                }
                                                            }
                                                        }
                                                }
                                            }

                                            // If the writer reports audio as disabled when an
                                            // audio frame arrives, it may refresh its header
                                            // flags, but only while it has written at most 120
                                            // video frames. If audio is still disabled after that,
                                            // the download stops; a null state is not treated as
                                            // disabled.
                                            bool? writerState = writer.GetAudioEnabled();
                                            if (writerState == false && record.Kind == ItemKind.AUDIO_FRAME)
                                            {
                                                if (writer.GetVideoCount() <= 120) writer.UpdateHeaderFlags();
                                                writerState = writer.GetAudioEnabled();
                                                if (writerState == false)
                                                {
                                                    try { ErrorReporter2.WriteLine(ResourceStrings.GetString(-1150861445)); }
                                                    catch { }

                                                    break;
                                                }
                                            }

                                            // A video frame that arrives while the writer reports
                                            // video as disabled stops the download at once, with
                                            // no refresh step.
                                            writerState = writer.GetVideoEnabled();
                                            if (writerState == false && record.Kind == ItemKind.VIDEO_FRAME)
                                            {
                                                try { ErrorReporter2.WriteLine(ResourceStrings.GetString(-1150861520)); }
                                                catch { }

                                                break;
                                            }

                                            // When the writer has waited on audio and video sync
                                            // with a sync timestamp past 15,000 ms, the first
                                            // matching wait flag, checked in the order below,
                                            // picks the log line, and the download stops.
                                            if (writer.GetSyncCounter() > 0 && writer.GetSyncTimestamp() > 15 * 1000u)
                                            {
                                                try
                                                {
                                                    if ((writer.GetSyncFlags() & SyncFlags.VideoAudioSync_WaitVideoHeader) == SyncFlags.VideoAudioSync_WaitVideoHeader)
                                                        ErrorReporter2.WriteLine(String.Format(ResourceStrings.GetString(-1150862091), writer.GetSyncFlags(), writer.GetSyncCounter()));
                                                    else if ((writer.GetSyncFlags() & SyncFlags.VideoAudioSync_WaitAudioHeader) == SyncFlags.VideoAudioSync_WaitAudioHeader)
                                                        ErrorReporter2.WriteLine(String.Format(ResourceStrings.GetString(-1150862222), writer.GetSyncFlags(), writer.GetSyncCounter()));
                                                    else if ((writer.GetSyncFlags() & SyncFlags.VideoAudioSync_WaitAudioFrame) == SyncFlags.VideoAudioSync_WaitAudioFrame)
                                                        ErrorReporter2.WriteLine(String.Format(ResourceStrings.GetString(-1150861825), writer.GetSyncFlags(), writer.GetSyncCounter()));
                                                    else if ((writer.GetSyncFlags() & SyncFlags.VideoAudioSync_AudioBeforeVideoKeyFrame) == SyncFlags.VideoAudioSync_AudioBeforeVideoKeyFrame)
                                                        ErrorReporter2.WriteLine(String.Format(ResourceStrings.GetString(-1150861956), writer.GetSyncFlags(), writer.GetSyncCounter()));
                                                    else if ((writer.GetSyncFlags() & SyncFlags.VideoAudioSync_WaitVideoKeyFrame) == SyncFlags.VideoAudioSync_WaitVideoKeyFrame)
                                                        ErrorReporter2.WriteLine(String.Format(ResourceStrings.GetString(-1150864755), writer.GetSyncFlags(), writer.GetSyncCounter()));
                                                    else ErrorReporter2.WriteLine(String.Format(ResourceStrings.GetString(-1150864874), writer.GetSyncCounter()));
                                                }
                                                catch { }

                                                break;
                                            }

                                            // The gap is taken as an absolute value on long
                                            // integers so a backwards jump counts like a forward
                                            // one. The test is skipped while lastTimestamp is
                                            // still 0.
                                            var timestampGap = Math.Abs((long)record.Timestamp - (long)lastTimestamp);
                                            if (timestampGap >= 3 * 60 * 1000 && lastTimestamp > 0)
                                            {
                                                if (record.Kind == ItemKind.VIDEO_FRAME || record.Kind == ItemKind.AUDIO_FRAME)
                                                {
                                                    // A record whose flags include the video header bit
                                                    // gets lastTimestamp back. For example, last 10,000
                                                    // and a header at 250,000 gives a gap of 240,000, so
                                                    // the header becomes 10,000 and the gap becomes 0
                                                    // and cannot split the file.
                                                    if ((record.Flags & ItemFlags.VIDEO_FRAME_AVC_HEADER) == ItemFlags.VIDEO_FRAME_AVC_HEADER)
                                                    {
                                                        record.Timestamp = lastTimestamp;
                                                        record.UpdatePayloadHeader();

                                                        timestampGap = Math.Abs((long)record.Timestamp - (long)lastTimestamp);
                                                    }
                                                }
                                            }

                                            // Metadata records do not move lastTimestamp. The gap
                                            // test and the timestamps restored into a new segment
                                            // therefore follow media timing only.
                                            if (record.Kind != ItemKind.MetaData)
                                            {
                                                lastTimestamp = record.Timestamp;
                                            }

                                            if (record.Kind == ItemKind.MetaData)
                                            {
                                                metaDataRecord = record;
                                            }

                                            // Only headers with a non-empty payload replace the
                                            // cached copies, so an empty header never wipes a
                                            // usable one.
                                            if (record.Kind == ItemKind.AUDIO_FRAME && (record.Flags & ItemFlags.AUDIO_FRAME_AUDIO_HEADER) == ItemFlags.AUDIO_FRAME_AUDIO_HEADER && record.Payload != null && record.Payload.Length > 0)
                                            {
                                                audioHeaderRecord = record;
                                            }

                                            if (record.Kind == ItemKind.VIDEO_FRAME && (record.Flags & ItemFlags.VIDEO_FRAME_AVC_HEADER) == ItemFlags.VIDEO_FRAME_AVC_HEADER && record.Payload != null && record.Payload.Length > 0)
                                            {
                                                videoHeaderRecord = record;

                                                // Counted before parsing, so a header that fails to
                                                // parse still takes a number.
                                                headerCount++;

                                                try
                                                {
                                                    // A header that parses and is valid may be written
                                                    // out as JSON when GetWriteHeaderInfo() is on; one
                                                    // that parses as invalid is logged as Base64 of its
                                                    // payload. Any exception here is ignored so header
                                                    // info never stops the recording.
                                                    var headerInfo = BitstreamParser.ParsePacket(record.Payload);
                                                    if (headerInfo != null && headerInfo.IsValid)
                                                    {
                                                        if (LaunchOptions.GetWriteHeaderInfo())
                                                        {
                                                            var infoJson = new JavaScriptSerializer().Serialize(headerInfo.ToDictionary());
                                                            if (!String.IsNullOrEmpty(infoJson))
                                                            {
                                                                // The info file name carries the header index, width
                                                                // and height as four digits each, and the frame
                                                                // rate as at least three digits. For example,
                                                                // width 640 becomes 0640.
                                                                var infoPath = Path.Combine(Path.GetDirectoryName(LaunchOptions.GetOutputPath()), String.Format(ResourceStrings.GetString(-1150864415), Path.GetFileNameWithoutExtension(LaunchOptions.GetOutputPath()), (headerInfo.CodecId == 12 ? ResourceStrings.GetString(-1150864473) : ResourceStrings.GetString(-1150864494)), (headerCount - 1).ToString().PadLeft(3, '0'), headerInfo.Width.ToString().PadLeft(4, '0'), headerInfo.Height.ToString().PadLeft(4, '0'), headerInfo.FrameRate.ToString().PadLeft(3, '0')));

                                                                string infoDirectory = Path.GetDirectoryName(infoPath);
                                                                if (!String.IsNullOrEmpty(infoDirectory) && !Directory.Exists(infoDirectory))
                                                                {
                                                                    Directory.CreateDirectory(infoDirectory);
                                                                }

                                                                File.WriteAllText(infoPath, infoJson);
                                                            }
                                                        }
                                                    }
                                                    else
                                                    {
                                                        var payloadText = Convert.ToBase64String(record.Payload);
                                                        ErrorReporter2.WriteLine(String.Format(ResourceStrings.GetString(-1150864468), payloadText));
                                                    }
                                                }
                                                catch { }
                                            }

                                            // sameConfig starts true only while the writer has no
                                            // first video sequence header stored. The comparison below
                                            // can set it to false.
                                            bool sameConfig = writer.GetFirstVideoSequenceHeader().Payload == null;
                                            // Comparison runs only for video sequence headers,
                                            // with GetCompareHeaders() on, and while the writer's
                                            // GetFinished() is not null. With comparison off,
                                            // every later header after the first one stored leaves
                                            // sameConfig false.
                                            if (LaunchOptions.GetCompareHeaders() && record.Kind == ItemKind.VIDEO_FRAME && (record.Flags & ItemFlags.VIDEO_FRAME_AVC_HEADER) == ItemFlags.VIDEO_FRAME_AVC_HEADER)
                                            {
                                                writerState = writer.GetFinished();
                                                if (writerState != null)
                                                {
                                                    var firstInfo = BitstreamParser.ParsePacket(writer.GetFirstVideoSequenceHeader().Payload);
                                                    var currentInfo = BitstreamParser.ParsePacket(record.Payload);
                                                    // Both packets must parse, be enabled and share the
                                                    // same CodecId. Otherwise sameConfig keeps the value
                                                    // set above.
                                                    if (firstInfo != null && firstInfo.IsValid && currentInfo != null && currentInfo.IsValid && firstInfo.CodecId == currentInfo.CodecId)
                                                    {
                                                        // CodecId 7 and 12 select different parsed types, so
                                                        // each branch casts to its own type and calls its
                                                        // own comparer. Other CodecId values are not
                                                        // compared.
                                                        if (firstInfo.CodecId == 7)
                                                        {
                                                            AudioFrame firstFrame = (AudioFrame)firstInfo;
                                                            AudioFrame currentFrame = (AudioFrame)currentInfo;
                                                            if (firstFrame.Metadata.SequenceInfo != null && currentFrame.Metadata.SequenceInfo != null)
                                                            {
                                                                var ignoredNames = new List<string>();
                                                                // Names from GetAllowedChanges() are passed to the
                                                                // comparer as names whose changes are allowed.
                                                                ignoredNames.AddRange(LaunchOptions.GetAllowedChanges());

                                                                var comparison = AudioComparer.Compare(firstFrame.Metadata.SequenceInfo, currentFrame.Metadata.SequenceInfo, ignoredNames);
                                                                if (comparison != null)
                                                                {
                                                                    // The comparer's flag replaces sameConfig. When it
                                                                    // is false and the comparer lists changed
                                                                    // properties, they are logged as JSON with the
                                                                    // segment name.
                                                                    sameConfig = comparison.GetFlag();

                                                                    if (comparison.GetFlag() == false && comparison.GetProperties() != null && comparison.GetProperties().Count > 0)
                                                                    {
                                                                        try { ErrorReporter2.WriteLine(String.Format(ResourceStrings.GetString(-1150864556), Path.GetFileName(segmentPath), new JavaScriptSerializer().Serialize(comparison.GetProperties()))); }
                                                                        catch { }
                                                                    }
                                                                }
                                                            }
                                                        }
                                                        else if (firstInfo.CodecId == 12)
                                                        {
                                                            MediaTrackInfo firstTrack = (MediaTrackInfo)firstInfo;
                                                            MediaTrackInfo currentTrack = (MediaTrackInfo)currentInfo;
                                                            if (firstTrack.Media.SequenceParameterSet != null && currentTrack.Media.SequenceParameterSet != null)
                                                            {
                                                                var ignoredNames = new List<string>();
                                                                ignoredNames.AddRange(LaunchOptions.GetAllowedChanges());

                                                                // Same steps as the CodecId 7 branch, applied to the
                                                                // sequence parameter sets of the two tracks.
                                                                var comparison = ConfigState.Compare(firstTrack.Media.SequenceParameterSet, currentTrack.Media.SequenceParameterSet, ignoredNames);
                                                                if (comparison != null)
                                                                {
                                                                    sameConfig = comparison.GetFlag();

                                                                    if (comparison.GetFlag() == false && comparison.GetProperties() != null && comparison.GetProperties().Count > 0)
                                                                    {
                                                                        try { ErrorReporter2.WriteLine(String.Format(ResourceStrings.GetString(-1150864633), Path.GetFileName(segmentPath), new JavaScriptSerializer().Serialize(comparison.GetProperties()))); }
                                                                        catch { }
                                                                    }
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                            }

                                            bool configChanged = false;
                                            // A video sequence header that differs from the first
                                            // one ends the segment, but only when the writer's
                                            // GetFinished() is not null.
                                            if ((!sameConfig) && (record.Kind == ItemKind.VIDEO_FRAME && (record.Flags & ItemFlags.VIDEO_FRAME_AVC_HEADER) == ItemFlags.VIDEO_FRAME_AVC_HEADER))
                                            {
                                                writerState = writer.GetFinished();
                                                if (writerState != null)
                                                {
                                                    configChanged = true;
                                                }
                                            }

                                            // A record with a payload of exactly 4 bytes also ends
                                            // the segment, and is then dropped rather than carried
                                            // into the next file; a changed header is carried over
                                            // as pendingRecord.
                                            if (configChanged || record.Payload.Length == 4)
                                            {
                                                if (record.Payload.Length == 4) pendingRecord = new RecordHeader();
                                                else pendingRecord = record;

                                                // Closing a segment always runs in this order: flush
                                                // the writer's pending tags, write the stream end,
                                                // add the writer's length and time to the totals,
                                                // log the result, notify the parent, close the file,
                                                // and set the writer to null so the next pass opens
                                                // a new file.
                                                writer.FlushPending();
                                                writer.WriteStreamEnd();

                                                totalElapsedMs += writer.GetElapsedMs();
                                                totalBytes += writer.GetLength();

                                                int completedIndex = segmentIndex;
                                                string completedName = Convert.ToBase64String(Encoding.UTF8.GetBytes(Path.GetFileName(segmentPath)));
                                                long completedBytes = writer.GetLength();
                                                uint completedElapsedMs = writer.GetElapsedMs();
                                                string completedStatus = ResourceStrings.GetString(-1150864598);

                                                // The log line reports the segment index, its Base64
                                                // name, its length, its elapsed milliseconds and a
                                                // status string that tells why it closed.
                                                ErrorReporter2.WriteLine(String.Format(ResourceStrings.GetString(-1150865194), ResourceStrings.GetString(-1150862705), completedIndex, completedName, completedBytes, writer.GetElapsedMs(), completedStatus));

                                                try
                                                {
                                                    if (LaunchOptions.GetNotifyParent())
                                                    {
                                                        ThreadPool.QueueUserWorkItem(delegate(object state)
                                                        {
                                                            try
                                                            {
                                                                ProcessIdentity message = new ProcessIdentity(null, true);
                                                                message.SetName(ResourceStrings.GetString(-1150861778));
                                                                message.SetArguments(new string[] { completedIndex.ToString(), completedName, completedBytes.ToString(), completedElapsedMs.ToString(), completedStatus });

                                                                string reply = null;
                                                                Tracer.TrySendMessage(LaunchOptions.GetWorkerCount(), message, out reply);
                                                            }
                                                            catch { }
                                                        });
                                                    }
                                                }
                                                catch { }

                                                // Unlike the closes for a cut or a gap, this close
                                                // is not wrapped in its own try; an exception here
                                                // reaches the loop's catch and ends the download.
                                                segmentStream.Close();
                                                segmentStream.Dispose();

                                                segmentStream = null;
                                                writer = null;
                                            }
                                            else
                                            {
                                                // Two alternatives, since && binds tighter than ||:
                                                // mode 0 cuts on a video key frame once elapsed time
                                                // reaches the limit minus 1000 ms, and mode 1 cuts
                                                // on a video key frame once the file length reaches
                                                // the limit. For example, mode 0 with a 60,000 limit
                                                // cuts at the first key frame at or after 59,000 ms.
                                                if (LaunchOptions.GetCutSegments() && LaunchOptions.GetCutMode() == 0 && LaunchOptions.GetCutLimit() > 0 && writer.GetElapsedMs() >= LaunchOptions.GetCutLimit() - 1000 && record.Kind == ItemKind.VIDEO_FRAME && (record.Flags & ItemFlags.VIDEO_FRAME_KEYFRAME) == ItemFlags.VIDEO_FRAME_KEYFRAME || LaunchOptions.GetCutSegments() && LaunchOptions.GetCutMode() == 1 && LaunchOptions.GetCutLimit() > 0 && writer.GetLength() >= LaunchOptions.GetCutLimit() && record.Kind == ItemKind.VIDEO_FRAME && (record.Flags & ItemFlags.VIDEO_FRAME_KEYFRAME) == ItemFlags.VIDEO_FRAME_KEYFRAME)
                                                {
                                                    // The key frame is held over, so the next segment
                                                    // starts with the replayed headers and then this key
                                                    // frame.
                                                    pendingRecord = record;

                                                    writer.FlushPending();
                                                    writer.WriteStreamEnd();

                                                    totalElapsedMs += writer.GetElapsedMs();
                                                    totalBytes += writer.GetLength();

                                                    int limitIndex = segmentIndex;
                                                    string limitName = Convert.ToBase64String(Encoding.UTF8.GetBytes(Path.GetFileName(segmentPath)));
                                                    long limitBytes = writer.GetLength();
                                                    uint limitElapsedMs = writer.GetElapsedMs();
                                                    // The status names the cut mode by filling a
                                                    // resource format with one of two resource strings,
                                                    // picked by GetCutMode().
                                                    string limitStatus = String.Format(ResourceStrings.GetString(-1150865228), (LaunchOptions.GetCutMode() == 0 ? ResourceStrings.GetString(-1150865316) : ResourceStrings.GetString(-1150865331)));

                                                    ErrorReporter2.WriteLine(String.Format(ResourceStrings.GetString(-1150865194), ResourceStrings.GetString(-1150862705), limitIndex, limitName, limitBytes, writer.GetElapsedMs(), limitStatus));

                                                    try
                                                    {
                                                        if (LaunchOptions.GetNotifyParent())
                                                        {
                                                            ThreadPool.QueueUserWorkItem(delegate(object state)
                                                            {
                                                                try
                                                                {
                                                                    ProcessIdentity message = new ProcessIdentity(null, true);
                                                                    message.SetName(ResourceStrings.GetString(-1150861778));
                                                                    message.SetArguments(new string[] { limitIndex.ToString(), limitName, limitBytes.ToString(), limitElapsedMs.ToString(), limitStatus });

                                                                    string reply = null;
                                                                    Tracer.TrySendMessage(LaunchOptions.GetWorkerCount(), message, out reply);
                                                                }
                                                                catch { }
                                                            });
                                                        }
                                                    }
                                                    catch { }

                                                    try
                                                    {
                                                        segmentStream.Close();
                                                        segmentStream.Dispose();
                                                    }
                                                    catch { }

                                                    segmentStream = null;
                                                    writer = null;
                                                }
                                                else
                                                {
                                                    bool rotatedOnGap = false;
                                                    // timestampGap is 0 here if the header branch above
                                                    // rewrote the timestamp. Otherwise a jump of 3 minutes
                                                    // or more starts a new file.
                                                    if (timestampGap >= 3 * 60 * 1000)
                                                    {
                                                        // A gap of three minutes or more ends the segment
                                                        // for video, audio or kind 0 records, holding the
                                                        // record for the next file.
                                                        if (record.Kind == ItemKind.VIDEO_FRAME || record.Kind == ItemKind.AUDIO_FRAME || record.Kind == 0)
                                                        {
                                                            // A segment that has written no audio and no video
                                                            // frames is kept, so the jumping record is written
                                                            // into it instead of starting an empty file.
                                                            if (writer.GetAudioCount() > 0 || writer.GetVideoCount() > 0)
                                                            {
                                                                pendingRecord = record;

                                                                writer.FlushPending();
                                                                writer.WriteStreamEnd();

                                                                totalElapsedMs += writer.GetElapsedMs();
                                                                totalBytes += writer.GetLength();

                                                                int gapIndex = segmentIndex;
                                                                string gapName = Convert.ToBase64String(Encoding.UTF8.GetBytes(Path.GetFileName(segmentPath)));
                                                                long gapBytes = writer.GetLength();
                                                                uint gapElapsedMs = writer.GetElapsedMs();
                                                                string gapStatus = ResourceStrings.GetString(-1150865301);

                                                                ErrorReporter2.WriteLine(String.Format(ResourceStrings.GetString(-1150865194), ResourceStrings.GetString(-1150862705), gapIndex, gapName, gapBytes, writer.GetElapsedMs(), gapStatus));
                                                                try
                                                                {
                                                                    if (LaunchOptions.GetNotifyParent())
                                                                    {
                                                                        ThreadPool.QueueUserWorkItem(delegate(object state)
                                                                        {
                                                                            try
                                                                            {
                                                                                ProcessIdentity message = new ProcessIdentity(null, true);
                                                                                message.SetName(ResourceStrings.GetString(-1150861778));
                                                                                message.SetArguments(new string[] { gapIndex.ToString(), gapName, gapBytes.ToString(), gapElapsedMs.ToString(), gapStatus });

                                                                                string reply = null;
                                                                                Tracer.TrySendMessage(LaunchOptions.GetWorkerCount(), message, out reply);
                                                                            }
                                                                            catch { }
                                                                        });
                                                                    }
                                                                }
                                                                catch { }

                                                                segmentStream.Close();
                                                                segmentStream.Dispose();

                                                                segmentStream = null;
                                                                writer = null;

                                                                rotatedOnGap = true;
                                                            }
                                                        }
                                                    }

                                                    // The record is written only when no close happened;
                                                    // every close above holds it in pendingRecord or
                                                    // drops it instead.
                                                    if (!rotatedOnGap)
                                                    {
                                                        writer.WriteTag(ref record);

                                                        try
                                                        {
                                                            // Progress prints at most once every 350 ms and only
                                                            // after the writer has bytes. Sizes are whole KiB,
                                                            // so 5,242,880 bytes prints 5120, and times are
                                                            // seconds to three places, so 12,345 ms prints
                                                            // 12.345.
                                                            if (startTime > DateTime.MinValue && writer.GetLength() > 0 && lastProgressTime.AddMilliseconds(350) < DateTime.Now)
                                                            {
                                                                lastProgressTime = DateTime.Now;

                                                                var overallBytes = totalBytes + writer.GetLength();
                                                                var overallElapsedMs = totalElapsedMs + writer.GetElapsedMs();

                                                                var progress = String.Format(ResourceStrings.GetString(-1150865400), segmentIndex);

                                                                progress += String.Format(ResourceStrings.GetString(-1150865382), writer.GetLength() / 1024);
                                                                progress += String.Format(ResourceStrings.GetString(-1150865353), Math.Round(writer.GetElapsedMs() / 1000.0, 3));
                                                                progress += String.Format(ResourceStrings.GetString(-1150864957), overallBytes / 1024);
                                                                progress += String.Format(ResourceStrings.GetString(-1150864929), Math.Round(overallElapsedMs / 1000.0, 3));

                                                                // Dimensions are added only once the writer knows
                                                                // both a width and a height above zero.
                                                                if (writer.GetWidth() > 0 && writer.GetHeight() > 0) progress += String.Format(ResourceStrings.GetString(-1150864918), writer.GetWidth(), writer.GetHeight());

                                                                ErrorReporter2.WriteLine(progress);
                                                            }
                                                        }
                                                        catch (Exception progressError) { try { ErrorReporter2.WriteLine(String.Format(ResourceStrings.GetString(-1150862636), progressError.Message)); } catch { } }
                                                    }
                                                }
                                            }
                                        }

                                        // End of stream is checked after the record is handled, so
                                        // the last record is written before the loop ends.
                                        if (readState == true)
                                        {
                                            ErrorReporter2.WriteLine(ResourceStrings.GetString(-1150865020));
                                            break;
                                        }
                                    }
                                }
                                catch (Exception loopError)
                                {
                                    try
                                    {
                                        // An IOException after a cancel is the expected result of
                                        // closing the response, so it gets its own log line and is
                                        // not kept as lastError.
                                        if (cancelRequested && loopError is IOException)
                                        {
                                            ErrorReporter2.WriteLine(ResourceStrings.GetString(-1150864963));
                                        }
                                        else
                                        {
                                            lastError = loopError;

                                            ErrorReporter2.WriteLine(String.Format(ResourceStrings.GetString(-1150862636), loopError.Message));
                                        }
                                    }
                                    catch { }

                                    // Any exception ends the loop; the catch does not retry the
                                    // read.
                                    break;
                                }
                            }

                            try
                            {
                                // Finalizes only the segment still open; a segment closed earlier
                                // has already had its stream end written.
                                if (writer != null)
                                {
                                    writer.FlushPending();
                                    writer.WriteStreamEnd();
                                }
                            }
                            catch { }

                            try
                            {
                                if (writer != null)
                                {
                                    totalElapsedMs += writer.GetElapsedMs();
                                    totalBytes += writer.GetLength();

                                    // The final summary uses the same pieces as the progress line,
                                    // but prints only when the last segment has bytes, and it adds
                                    // the last segment into the totals first.
                                    if (writer.GetLength() > 0)
                                    {
                                        lastProgressTime = DateTime.Now;
                                        var overallBytes = totalBytes;
                                        var overallElapsedMs = totalElapsedMs;

                                        var summary = String.Format(ResourceStrings.GetString(-1150865400), segmentIndex);

                                        summary += String.Format(ResourceStrings.GetString(-1150865382), writer.GetLength() / 1024);
                                        summary += String.Format(ResourceStrings.GetString(-1150865353), Math.Round(writer.GetElapsedMs() / 1000.0, 3));
                                        summary += String.Format(ResourceStrings.GetString(-1150864957), overallBytes / 1024);
                                        summary += String.Format(ResourceStrings.GetString(-1150864929), Math.Round(overallElapsedMs / 1000.0, 3));

                                        if (writer.GetWidth() > 0 && writer.GetHeight() > 0) summary += String.Format(ResourceStrings.GetString(-1150864918), writer.GetWidth(), writer.GetHeight());

                                        ErrorReporter2.WriteLine(summary);
                                    }
                                }
                            }
                            catch { }

                            try
                            {
                                if (writer != null)
                                {
                                    int finalIndex = segmentIndex;
                                    var finalName = Convert.ToBase64String(Encoding.UTF8.GetBytes(Path.GetFileName(segmentPath)));
                                    long finalBytes = writer.GetLength();
                                    uint finalElapsedMs = writer.GetElapsedMs();
                                    String errorText = String.Empty;

                                    // The error text holds the exception type name and message,
                                    // Base64-encoded so it fits into one log field and one message
                                    // argument.
                                    if (lastError != null)
                                    {
                                        errorText = String.Format(ResourceStrings.GetString(-1150865056), lastError.GetType().Name, lastError.Message);
                                    }

                                    if (!String.IsNullOrEmpty(errorText))
                                    {
                                        errorText = Convert.ToBase64String(Encoding.UTF8.GetBytes(errorText));
                                    }

                                    // A cancel takes precedence over an error for the final
                                    // status, so a cancelled download that also failed reports the
                                    // cancel status.
                                    String finalStatus = ResourceStrings.GetString(-1150865039);
                                    if (cancelRequested)
                                    {
                                        finalStatus = ResourceStrings.GetString(-1150865142);
                                    }
                                    else if (lastError != null)
                                    {
                                        finalStatus = ResourceStrings.GetString(-1150865116);
                                    }

                                    ErrorReporter2.WriteLine(String.Format(ResourceStrings.GetString(-1150865103), ResourceStrings.GetString(-1150862705), finalIndex, finalName, finalBytes, writer.GetElapsedMs(), finalStatus, (String.IsNullOrEmpty(errorText) ? String.Empty : String.Format(ResourceStrings.GetString(-1150863716), errorText))));
                                    try
                                    {
                                        if (LaunchOptions.GetNotifyParent())
                                        {
                                            // Sent directly, not queued, so the parent gets the
                                            // final message before Main goes on to close the
                                            // streams and clear isDownloading.
                                            try
                                            {
                                                ProcessIdentity message = new ProcessIdentity(null, true);
                                                message.SetName(ResourceStrings.GetString(-1150862621));
                                                message.SetArguments(new string[] { ResourceStrings.GetString(-1150862705), finalIndex.ToString(), finalName, finalBytes.ToString(), finalElapsedMs.ToString(), finalStatus, errorText });

                                                string reply = null;
                                                Tracer.TrySendMessage(LaunchOptions.GetWorkerCount(), message, out reply);
                                            }
                                            catch { }
                                        }
                                    }
                                    catch { }
                                }
                            }
                            catch { }

                            try
                            {
                                // The segment file is closed only when a writer is still open; a
                                // writer set to null has already had its file closed.
                                if (writer != null)
                                {
                                    segmentStream.Close();
                                    segmentStream.Dispose();
                                }
                            }
                            catch { }

                            writer = null;
                            segmentStream = null;
                        }
                    }
                    catch (Exception downloadError)
                    {
                        try { ErrorReporter2.WriteLine(String.Format(ResourceStrings.GetString(-1150862636), downloadError.Message)); }
                        catch { }
                    }

                    // The response, its stream and the raw copy are closed after the read stage
                    // whether it ended normally, by error or by cancel; each close has its own try
                    // so one failure does not skip the others.
                    if (response != null)
                    {
                        try
                        {
                            response.Close();
                            response.Dispose();
                        }
                        catch { }
                    }

                    if (responseStream != null)
                    {
                        try
                        {
                            responseStream.Close();
                            responseStream.Dispose();
                        }
                        catch { }
                    }

                    if (rawStream != null)
                    {
                        try
                        {
                            rawStream.Flush();
                            rawStream.Close();
                            rawStream.Dispose();
                        }
                        catch { }
                    }

                    // Setting this to false releases the cancel handlers, which wait for it before
                    // calling Environment.Exit, so it comes after the raw copy is closed.
                    isDownloading = false;
                }
                else
                {
                    ErrorReporter2.WriteLine(ResourceStrings.GetString(-1150863689));
                }
            }
            else
            {
                ErrorReporter2.WriteLine(ResourceStrings.GetString(-1150863777));
            }

            // Total run time is printed only when startTime was set, that is, when a download was
            // attempted.
            try { if (startTime != DateTime.MinValue) ErrorReporter2.WriteLine(String.Format(ResourceStrings.GetString(-1150863868), (DateTime.Now - startTime).ToString(ResourceStrings.GetString(-1150863841)))); }
            catch { }

            ErrorReporter2.WriteLine(ResourceStrings.GetString(-1150863409));
        }
        catch (Exception error)
        {
            // Reports an exception that escaped every inner handler; Main then returns normally.
            try { ErrorReporter2.WriteLine(String.Format(ResourceStrings.GetString(-1150862636), error.Message)); }
            catch { }
        }
    }

    // Process event handler
    private static string OnProcessEvent(ProcessIdentity message)
    {
        try
        {
            // Two message names cancel the download. Both close the live response, but one waits
            // up to 150 times 100 ms, 15 seconds, and the other up to 15 times 100 ms, 1.5
            // seconds, for cleanup before exiting with code 0.
            if (message != null)
            {
                if (message.GetName() == ResourceStrings.GetString(-1150863395))
                {
                    cancelRequested = true;
                    if (activeResponse != null)
                    {
                        try
                        {
                            activeResponse.Close();
                            activeResponse.Dispose();
                        }
                        catch { }
                    }

                    for (int waitIndex = 0; waitIndex < 150; waitIndex++)
                    {
                        if (isDownloading == true) System.Threading.Thread.Sleep(100);
                        else break;
                    }
                    Environment.Exit(0);
                }
                else if (message.GetName() == ResourceStrings.GetString(-1150863381))
                {
                    cancelRequested = true;
                    if (activeResponse != null)
                    {
                        try
                        {
                            activeResponse.Close();
                            activeResponse.Dispose();
                        }
                        catch { }
                    }

                    for (int waitIndex = 0; waitIndex < 15; waitIndex++)
                    {
                        if (isDownloading == true) System.Threading.Thread.Sleep(100);
                        else break;
                    }
                    Environment.Exit(0);
                }
            }
        }
        catch (Exception error)
        {
            try { ErrorReporter2.WriteLine(String.Format(ResourceStrings.GetString(-1150862636), error.Message)); }
            catch { }
        }

        // Reached only for a null message, an unmatched name or a caught exception, because both
        // matching branches end the process.
        return ResourceStrings.GetString(-1150863376);
    }

    // Accept only certificates without policy errors
    private static bool ValidateServerCertificate(Object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
    {
        // Returns true only when the SslPolicyErrors value is None; any chain, name or
        // availability error rejects the connection.
        return sslPolicyErrors == SslPolicyErrors.None;
    }

    /// <summary>
    /// Joins record files into one output: the header comes from the first input only, metadata
    /// payloads from the first input only, and audio and video payloads from every input in list
    /// order. FileMode.Create overwrites an existing output.
    /// </summary>
    private static void MergeFiles(string outputPath, List<string> inputPaths)
    {
        // Compared with the nullable read state, so only a true state ends reading of the current
        // input; null and false do not.
        bool endOfStream = true;

        using (FileStream outputStream = new FileStream(outputPath, FileMode.Create, FileAccess.Write))
        {
            for (int fileIndex = 0; fileIndex < inputPaths.Count; fileIndex++)
            {
                using (FileStream inputStream = new FileStream(inputPaths[fileIndex], FileMode.Open))
                {
                    PacketReader inputReader = new PacketReader(inputStream, null);

                    // Writing the header only for the first input keeps one file header in the
                    // output.
                    if (fileIndex == 0)
                    {
                        outputStream.Write(inputReader.ReadHeader(), 0, inputReader.ReadHeader().Length);
                    }

                    while (true)
                    {
                        try
                        {
                            bool? readState = null;
                            RecordHeader record = inputReader.ReadRecord(out readState);
                            if (readState != null && record.Payload != null)
                            {
                                // Metadata from later inputs is skipped, so the output carries the
                                // first input's metadata only.
                                if (fileIndex == 0 && record.Kind == ItemKind.MetaData)
                                {
                                    outputStream.Write(record.Payload, 0, record.Payload.Length);
                                }

                                // Each record's payload bytes are copied as they are; timestamps
                                // are not adjusted across inputs.
                                if (record.Kind == ItemKind.AUDIO_FRAME || record.Kind == ItemKind.VIDEO_FRAME)
                                {
                                    outputStream.Write(record.Payload, 0, record.Payload.Length);
                                }
                            }

                            if (readState == endOfStream)
                            {
                                ErrorReporter2.WriteLine(ResourceStrings.GetString(-1150865020));
                                break;
                            }
                        }
                        catch (Exception mergeError)
                        {
                            // A read error ends only the current input, and merging goes on with
                            // the next file in the list.
                            Console.WriteLine(mergeError.ToString());

                            break;
                        }
                    }
                }
            }

            outputStream.Flush();
            outputStream.Close();
            outputStream.Dispose();
        }
    }
}
