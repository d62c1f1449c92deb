using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using cytaRia;
using zensaNix;

internal sealed class FrameComputation : ViewModelBase, IDisposable, IProgressReporter {
    
    private enum SyncSource {
        ImageFiles,
        Devices
    }
    
    private static readonly TraceWriter Log = new TraceWriter(typeof(FrameComputation));
    
    private readonly SynchronizationContext syncContext;
    private readonly CancellationTokenSource cancellation = new CancellationTokenSource();
    private int totalFrames;
    private int processedFrames;
    private readonly IReadOnlyList<string> filePaths;
    private readonly List<IReadOnlyList<IFrameStatistics>> channelSamples;
    private readonly List<int> sampleFrameCounts;
    private readonly DelegateCommand cancelCommand;
    private double progress;
    private bool isSynchronizing;
    
    public FrameComputation(IReadOnlyList<string> files, IReadOnlyList<IFrameSource> sources) {
        // Captured on the constructing thread so that progress updates from worker threads are
        // marshalled back to it.
        syncContext = SynchronizationContext.Current;
        filePaths = files;
        channelSamples = new List<IReadOnlyList<IFrameStatistics>>();
        sampleFrameCounts = new List<int>();
        for (int sourceIndex = 0; sourceIndex < sources.Count; sourceIndex++) {
            IReadOnlyList<IFrameStatistics> samples = LuminanceHelper.GetChannelSamples(sources[sourceIndex].GetRecordingInfo(), sources[sourceIndex].GetFrameReader());
            channelSamples.Add(samples);
            // One frame count is stored per channel sample, not per source, so sampleFrameCounts
            // stays parallel to the flattened detector list.
            for (int i = 0; i < samples.Count; i++) {
                sampleFrameCounts.Add(sources[sourceIndex].FrameCount);
            }
        }
        cancelCommand = new DelegateCommand(() => cancellation.Cancel(), null);
    }
    
    public void Dispose() {
        cancellation.Dispose();
    }
    
    public ICommand CancelCommand {
        get {
            return cancelCommand;
        }
    }
    
    public double Progress {
        get {
            return progress;
        }
        private set {
            // ProgressChanged fires only when the stored value actually changes.
            if (SetPropertyValue(value, ref progress, EncryptedResourceLoader.GetString(382307093))) {
                ProgressChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }
    
    double? IProgressReporter.Progress {
        get {
            return Progress;
        }
    }
    
    public event EventHandler ProgressChanged;
    
    public bool IsSynchronizing {
        get {
            return isSynchronizing;
        }
        private set {
            SetPropertyValue(value, ref isSynchronizing, EncryptedResourceLoader.GetString(382309895));
        }
    }
    
    public async Task<IReadOnlyList<FlashDetector>> ComputeFramesAsync(FramePlayer player, IReadOnlyList<DeviceSource> devices, IReadOnlyList<FlashDetector> detectors) {
        IDialogService dialogs = ServiceLocator.GetService<IDialogService>();
        totalFrames = player.FrameCount;
        processedFrames = 0;
        Progress = 0d;
        dialogs?.AttachProgress(this);
        IsSynchronizing = true;
        try {
            IReadOnlyList<FlashDetector> result;
            // The token source is disposed here once the job finishes, so the cancel command is
            // meant for a single run.
            using (cancellation) {
                result = await Task.Run(() => ComputeFrames(player, devices, detectors, SyncSource.ImageFiles), cancellation.Token);
                // A cancelled run yields null rather than a partial result.
                if (cancellation.IsCancellationRequested) {
                    return null;
                }
            }
            Progress = 1d;
            return result;
        }
        catch (OperationCanceledException) {
            return null;
        }
        catch (Exception ex) {
            Log.Warning(ex, EncryptedResourceLoader.GetString(382311750));
            cymeRo.ViewModel.ViewModelHelper.SafeShowError(LocalizedStrings3.LocalizedText083(), EncryptedResourceLoader.GetString(382311781));
            return null;
        }
        finally {
            // Runs on every exit path so the dialog detaches and the busy flag clears even after
            // failure or cancellation.
            IsSynchronizing = false;
            dialogs?.DetachProgress(this);
        }
    }
    
    private IReadOnlyList<FlashDetector> ComputeFrames(FramePlayer player, IReadOnlyList<DeviceSource> devices, IReadOnlyList<FlashDetector> detectors, SyncSource source) {
        IReadOnlyList<FlashDetector> result;
        // Stored detectors are reused only when every entry is present; a single null triggers
        // recomputation for the missing ones.
        if (detectors.Any(detector => detector == null)) {
            if (source == SyncSource.ImageFiles) {
                result = ComputeFromFiles(player, detectors);
            } else if (source == SyncSource.Devices) {
                // Device capture starts from the first frame.
                player.FrameIndex = 0;
                result = ComputeFromDevices(player, devices);
            } else {
                throw new ArgumentException();
            }
        } else {
            result = detectors;
        }
        if (cancellation.IsCancellationRequested) {
            return null;
        }
        // Alignment receives one count per detector, which holds only if result has one entry per
        // channel sample.
        int?[] pendingIndexes = FlashAligner.AlignSequences(result, sampleFrameCounts);
        for (int i = 0; i < result.Count; i++) {
            result[i].SetPendingIndex(pendingIndexes[i]);
        }
        return result;
    }
    
    private IReadOnlyList<FlashDetector> ComputeFromFiles(FramePlayer player, IReadOnlyList<FlashDetector> detectors) {
        // Slots are indexed by group and filled from both paths, including in parallel, so the
        // final concatenation keeps group order.
        IReadOnlyList<FlashDetector>[] groupResults = new IReadOnlyList<FlashDetector>[filePaths.Count];
        List<int> failedGroups = new List<int>();
        int detectorIndex = 0;
        for (int group = 0; group < channelSamples.Count; group++) {
            // A group whose samples are all valid gets thresholds computed for its missing
            // detectors; any other group with a missing detector is queued for loading from its
            // file.
            if (LuminanceHelper.AreAllValid(channelSamples[group], sampleFrameCounts[detectorIndex])) {
                List<FlashDetector> groupDetectors = new List<FlashDetector>();
                for (int i = 0; i < channelSamples[group].Count; i++) {
                    // detectorIndex runs across all groups, so detectors must list one entry per
                    // channel sample in group order.
                    FlashDetector detector = detectors[detectorIndex++];
                    if (detector == null) {
                        detector = LuminanceHelper.ComputeThreshold(channelSamples[group][i], player.FramesPerSecond);
                    }
                    groupDetectors.Add(detector);
                }
                groupResults[group] = groupDetectors.AsReadOnly();
            } else {
                List<FlashDetector> groupDetectors = new List<FlashDetector>();
                bool complete = true;
                for (int i = 0; i < channelSamples[group].Count; i++) {
                    FlashDetector detector = detectors[detectorIndex++];
                    if (detector == null) {
                        complete = false;
                    } else {
                        groupDetectors.Add(detector);
                    }
                }
                if (!complete) {
                    failedGroups.Add(group);
                } else {
                    groupResults[group] = groupDetectors.AsReadOnly();
                }
            }
        }
        if (failedGroups.Count > 0) {
            List<FrameSequenceLoader> loaders = failedGroups.Select(group => new FrameSequenceLoader(filePaths[group])).ToList();
            // Only the loader with the largest animation count times frame count drives progress,
            // so the bar tracks the longest load. Example: loaders with 2×300 and 1×500 frames
            // give 600, and the first of them is tracked.
            int targetFrameTotal = loaders.Max(loader => loader.CountAnimations() * loader.FrameCount);
            FrameSequenceLoader trackedLoader = loaders.First(loader => loader.CountAnimations() * loader.FrameCount == targetFrameTotal);
            // Progress is measured against the tracked loader's own frame count, replacing the
            // player's count set before the job started.
            totalFrames = trackedLoader.FrameCount;
            trackedLoader.AddProgressHandler(OnFrameProcessed);
            trackedLoader.AddProgressHandler((sender, e) => {
                // The player position is moved only on every tenth processed frame and is clamped
                // to the last valid index, so a Progress of 1 never points past the end.
                if (processedFrames % 10 == 0) {
                    player.FrameIndex = Math.Min((int)(player.FrameCount * Progress), player.FrameCount - 1);
                }
            });
            Parallel.For(0, loaders.Count, i => {
                groupResults[failedGroups[i]] = loaders[i].LoadAnimations(cancellation.Token);
            });
        }
        if (cancellation.IsCancellationRequested) {
            return null;
        }
        List<FlashDetector> all = new List<FlashDetector>();
        foreach (IReadOnlyList<FlashDetector> groupResult in groupResults) {
            // Each group result is appended in group order, so the output lines up with
            // sampleFrameCounts.
            all = all.Concat(groupResult).ToList();
        }
        return all;
    }
    
    private IReadOnlyList<FlashDetector> ComputeFromDevices(FramePlayer player, IReadOnlyList<DeviceSource> devices) {
        ClipBuilder builder = new ClipBuilder();
        totalFrames = player.FrameCount;
        builder.AddFrameHandler(OnFrameProcessed);
        return builder.BuildClips(player, devices, cancellation.Token);
    }
    
    private void OnFrameProcessed(object sender, EventArgs e) {
        // The counter and Progress are only touched through the captured context, so parallel
        // loaders do not race on them.
        cymeRo.ViewModel.ViewModelHelper.PostOrCall(syncContext, () => {
            processedFrames++;
            if (processedFrames % 10 == 0) {
                // Progress is raised only every tenth frame to limit property-change traffic.
                Progress = (double)processedFrames / totalFrames;
            }
        });
    }
}
