/*
 * Runs the steps for opening a recorded video: picking a file, optionally converting it to the
 * default image file type, opening a frame reader, building a player, picking a color channel and
 * building a panel screen. Data moves from one step to the next: the name from SelectFileName
 * feeds BeginConvertVideo, whose item's DestinationFileName names the file to open. OpenVideo's
 * reader goes to CreatePlayer, and the player's tracks go to GetSingleColorChannel. Services come
 * from ServiceLocator. Most failures are logged to the shared trace, shown in a dialog, and
 * returned as null or false rather than thrown.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;

using cytaRia;
using zensaNix;
using zensaNix.VideoPanel;
using zalleLixDepthSensorCalibration;
using TaskStatus = cymeRo.Core.Tasks.TaskStatus;

namespace cymeRo.ViewModel
{
   /// <summary>
   /// Video workflow specific methods
   /// </summary>
   internal static class OpenVideoWorkflow
   {
      /// <summary>
      /// Shared by the static methods and the nested item so that each failure is logged before the
      /// user sees a dialog.
      /// </summary>
      private static readonly TraceWriter trace = new TraceWriter(typeof(OpenVideoWorkflow));

      /// <summary>
      /// Selects an AVI or KV2 input file
      /// </summary>
      public static string SelectFileName(out bool needsConversion)
      {
         // The dialog's filter text joins resource strings with both the default extension and the
         // recording extension; a null dialog is treated as the user cancelling.
         var dlg = ServiceLocator.GetRequiredService<IDialogService>().CreateDialog(LocalizedStrings3.LocalizedText059(), EncryptedResourceLoader.GetString(382289916) + ImageFileTypes.Default.Extension + EncryptedResourceLoader.GetString(382289672) + KinectRecorder.RecordingFileType.Extension);
         if (dlg == null)
         {
            // The out flag is still assigned on the cancel path, because C# requires every out
            // parameter to be set before returning.
            needsConversion = false;
            return null;
         }
         else
         {
            // Any chosen file whose extension does not match the default type is flagged, so a
            // file with the recording extension gives true and one already in the default type
            // gives false.
            needsConversion = !ImageFileTypes.Default.IsMatchingExtension(dlg.FileName);
            return dlg.FileName;
         }
      }

      /// <summary>
      /// Begins convert of KV2 source to AVI.
      /// May return null if Cancel was pressed or conversion can not be started.
      /// </summary>
      public static VideoConversionItem BeginConvertVideo(string sourceFileName, int jpegCompressionQuality, bool allowBackgroundConversion)
      {
         // The destination is the source path with its extension swapped, so the output lands
         // beside the source: dir/name.x becomes dir/name plus the default extension.
         string destinationFileName = Path.ChangeExtension(sourceFileName, ImageFileTypes.Default.Extension);
         var uiXamlManager = ServiceLocator.GetRequiredService<IDialogService>();
         // The user is only asked what to do when that destination already exists; otherwise
         // control goes straight to conversion.
         if (File.Exists(destinationFileName))
         {
            // Output file already exists
            var options = new TaskDialogInterop.TaskDialogOptions()
            {
               Owner = ServiceLocator.GetService<IAppHost>()?.GetMainWindow(),
               Title = LocalizedStrings3.LocalizedText058(),
               MainInstruction = EncryptedResourceLoader.GetString(382289702),
               Content = EncryptedResourceLoader.GetString(382289774) + ImageFileTypes.Default.Extension + EncryptedResourceLoader.GetString(382289778),
               CommandButtons = new string[] { EncryptedResourceLoader.GetString(382289571), EncryptedResourceLoader.GetString(382289600), EncryptedResourceLoader.GetString(382289419), EncryptedResourceLoader.GetString(382289455) },
               DefaultButtonIndex = 0,
               AllowDialogCancellation = true
            };
            var result = uiXamlManager.ShowTaskDialog(options);
            // With AllowDialogCancellation set, dismissing the dialog leaves no button result,
            // which is treated as cancel.
            if (result.CommandButtonResult == null)
               return null;
            // Indices follow the order of the four command buttons; index 1 and any unlisted value
            // fall out of the switch and go on to conversion with the current destination name.
            switch (result.CommandButtonResult)
            {
               case 0:
                  // Reuses the existing output: the item is built as already completed, so
                  // WaitUntilConverted returns true at once and no conversion runs.
                  return new VideoConversionItem(sourceFileName, destinationFileName);

               case 2:
                  // Asks for a different output name, starting from the current one; a null prompt
                  // result cancels the whole operation.
                  var destinationFileNameDlg = uiXamlManager.CreatePrompt(LocalizedStrings3.LocalizedText058(), destinationFileName, ImageFileTypes.Default.FileDialogFilter);
                  if (destinationFileNameDlg == null)
                     return null;
                  destinationFileName = destinationFileNameDlg.FileName;
                  break;

               case 3:
                  // cancel
                  return null;
            }
         }

         var fileOperations = ServiceLocator.GetRequiredService<IFileOperations>();
         VideoConversionItem task;
         try
         {
            // The quality and background flag pass straight to CreateFile, and the result is
            // wrapped so callers can treat it as an IBackgroundTask.
            task = new VideoConversionItem(fileOperations.CreateFile(sourceFileName, destinationFileName, jpegCompressionQuality, allowBackgroundConversion));
         }
         catch (Exception ex) // e.g., such an exception may occur when the destination file is used by someone else
         {
            // After logging, the user is told, and null is returned, so the caller sees the same
            // result as a cancel.
            trace.Warning(ex, "ConvertKv2ToAviAsync Failed");
            uiXamlManager.MoveFile(LocalizedStrings3.LocalizedText058(), "Unable to convert the input file." + Environment.NewLine + ex.Message);
            task = null;
         }

         return task;
      }

      /// <summary>
      /// Opens the selected video file. May return null when file does not belong to KinectStudio AVI format.
      /// </summary>
      public static IFrameSource OpenVideo(string fileName)
      {
         System.Exception rve = null;
         IFrameSource reader = null;
            try
            {
               // The reader is built over a stream opened for reading on the given path.
               reader = new FrameReader(File.OpenRead(fileName), true);
            }
            catch (System.Exception ex)
            {
               // Any exception from opening is logged and reported, and null is returned instead
               // of a reader.
               rve = ex;
            if (reader != null) reader.Dispose();
               trace.Warning(rve, "CreateVideoReader Failed");
               ServiceLocator.GetService<IDialogService>().MoveFile(LocalizedStrings3.LocalizedText059(), "Selected file can not be read as KinectStudio stream.");
               reader = null;
            }
         return reader;
      }

      /// <summary>
      /// Creates player for the specified reader
      /// </summary>
      public static FramePlayer CreatePlayer(IFrameSource reader, CodecFactory channelFactory = null, bool needSoundSupport = true)
      {
         System.Exception rve = null;
         FramePlayer player = null;
         try
         {
            // The sound stream factory is only looked up when sound is wanted; GetService may give
            // null, so playback can run without it.
            IStreamFactory soundPlaybackDeviceProvider = needSoundSupport ? ServiceLocator.GetService<IStreamFactory>() : null;
            // A codec factory passed in by the caller takes precedence over the registered one.
            if (channelFactory == null)
               channelFactory = ServiceLocator.GetRequiredService<CodecFactory>();
            player = new FramePlayer(reader, channelFactory, soundPlaybackDeviceProvider, false);
         }
         catch (Exception ex)
         {
            rve = ex;
            trace.Warning(rve, "CreateVideoReader Failed");
            // The exception message is appended to the fixed text so the user sees the cause.
            ViewModelHelper.SafeShowError(LocalizedStrings3.LocalizedText059(), "Selected file can not be read as KinectStudio stream." + Environment.NewLine + rve.Message);
            player = null;
         }
         return player;
      }

      /// <summary>
      /// Try to select single color channel. Shows error message if failed and returns null
      /// </summary>
      public static DeviceSource GetSingleColorChannel(FramePlayer player)
      {
         // Only DeviceSource tracks without Agv settings count. Exactly one is accepted: zero
         // gives the first error, two or more give the second, and one is returned.
         var colorChannels = player.GetTracks().OfType<DeviceSource>().Where(c => !c.HasAgvSettings()).ToList();
         if (colorChannels.Count == 0)
         {
            ViewModelHelper.SafeShowError(LocalizedStrings3.LocalizedText059(), EncryptedResourceLoader.GetString(382288284));
            return null;
         }
         if (colorChannels.Count > 1)
         {
            ViewModelHelper.SafeShowError(LocalizedStrings3.LocalizedText059(), EncryptedResourceLoader.GetString(382288333));
            return null;
         }
         return colorChannels.Single();
      }

      /// <summary>
      /// Create new video panel screen with single video
      /// </summary>
      public static VideoPanelScreen CreateVideoScreen(IEnumerable<IDeviceInfo2> channels, string name = null)
      {
         var videoFactory = ServiceLocator.GetRequiredService<IVideoPanelChannelFactory>();
         
         VideoRotation rotation = VideoRotation.None;
         // The first DeviceSource that has Agv settings is preferred as the primary channel.
         var firstColorChannel = channels.OfType<DeviceSource>().Where(vc => vc.HasAgvSettings()).FirstOrDefault();
         IVideoPanelChannel primaryChannel = null;
         IVideoPanelChannel secondaryChannel = null;
         if (firstColorChannel == null)
         {
            // When no track has Agv settings, the first DeviceSource is used; First throws
            // InvalidOperationException if the sequence holds no DeviceSource at all.
            var firstChannel = channels.OfType<DeviceSource>().First();
            rotation = firstChannel.VideoRotation;
            primaryChannel = videoFactory.CreateChannel(firstChannel);
         }
         else
         {
            rotation = firstColorChannel.VideoRotation;
            // The primary channel is built from the track with Agv settings, and its rotation is
            // already taken from that track.
            primaryChannel = channels.OfType<KinectSkeletonSource>().FirstOrDefault() == null ? videoFactory.CreateChannel(firstColorChannel) : videoFactory.CreateChannel(firstColorChannel);
            // The first DeviceSource without Agv settings, if present, fills the secondary side.
            var olderChannel = channels.OfType<DeviceSource>().Where(vc => !vc.HasAgvSettings()).FirstOrDefault();
            if (olderChannel != null)
               secondaryChannel= videoFactory.CreateChannel(olderChannel);
         }
         
         // The side-by-side layout is always used, even when the secondary channel is null, and
         // rotation comes from the chosen primary track.
         return new VideoPanelScreen()
         {
            Name = name,
            Layout = VideoPanelScreenLayout.SideBySide,
            PrimaryChannel = primaryChannel,
            SecondaryChannel = secondaryChannel,
            RotationDegrees = (int)rotation
         };
      }


      #region Nested types

      /// <summary>
      /// Video conversion presented as full status of task
      /// </summary>
      public sealed class VideoConversionItem : IBackgroundTask
      {
         /// <summary>
         /// Set only by the task constructor; when null, the item stands for an already finished
         /// conversion described by the two file names, which only the other constructor sets.
         /// </summary>
         private readonly ConversionTask actualTask;
         private readonly string sourceFileName;
         private readonly string destinationFileName;

         /// <summary>
         /// Create completed conversion
         /// </summary>
         public VideoConversionItem(string sourceFileName, string destinationFileName)
         {
            this.sourceFileName = sourceFileName;
            this.destinationFileName = destinationFileName;
         }

         /// <summary>
         /// Creates conversion manager over task
         /// </summary>
         public VideoConversionItem(ConversionTask actualTask)
         {
            this.actualTask = actualTask;
         }

         /// <summary>
         /// Gets destination video file
         /// </summary>
         public string DestinationFileName
         {
            get
            {
               // With a live task, the destination comes from the task's description rather than
               // the stored field.
               return actualTask != null ? actualTask.GetDescription() : destinationFileName;
            }
         }

         /// <summary>
         /// Wait until conversion is over. Returns false when conversion failed or was aborted.
         /// Shows message about unsuccessful conversion.
         /// </summary>
         public async Task<bool> WaitUntilConverted()
         {
            // An item with no task, such as a reused existing file, succeeds immediately without
            // any dialog.
            if (actualTask == null)
               return true;

            string errorMessage = null;
            try
            {
               // The task's completion result decides the outcome: true is success, an abort
               // returns false silently, and any other failure takes the task's error message.
               if (await actualTask.GetCompletion())
                  return true;
               if (actualTask.IsAborted())
                  return false;
               errorMessage = actualTask.ErrorMessage;
            }
            catch (Exception ex)
            {
               trace.Warning(ex, "ConvertKv2ToAviAsync Failed");
               // An exception while awaiting replaces the error message, so the dialog below shows
               // either the task's message or the exception's.
               errorMessage = ex.Message;
            }
            ViewModelHelper.SafeShowError(LocalizedStrings3.LocalizedText058(), "Unable to convert the input file." + Environment.NewLine + errorMessage);
            return false;
         }

         #region Task interface

         string IBackgroundTask.GetName()
         {
            // Without a task the source file name serves as the task name.
            return actualTask != null ? actualTask.GetName() : sourceFileName;
         }

         string IBackgroundTask.GetDescription()
         {
            return DestinationFileName;
         }

         TaskStatus IBackgroundTask.Status
         {
            get
            {
               // Without a task the item reports itself as finished: status Completed, progress 1,
               // zero elapsed time, no remaining time and no error.
               return actualTask != null ? actualTask.Status : TaskStatus.Completed;
            }
         }

         string IBackgroundTask.ErrorMessage
         {
            get
            {
               return actualTask != null ? actualTask.ErrorMessage : null;
            }
         }

         double IBackgroundTask.Progress
         {
            get
            {
               return actualTask != null ? actualTask.Progress : 1;
            }
         }

         TimeSpan IBackgroundTask.Elapsed
         {
            get
            {
               return actualTask != null ? actualTask.Elapsed : TimeSpan.Zero;
            }
         }

         TimeSpan? IBackgroundTask.GetRemainingTime()
         {
            return actualTask != null ? actualTask.GetRemainingTime() : null;
         }

         /// <summary>
         /// Handlers are only registered on a live task, so subscribers to an item with no task
         /// never receive a status change.
         /// </summary>
         void IBackgroundTask.AddStatusChangedHandler(EventHandler value)
         {
            if (actualTask != null) actualTask.AddStatusChangedHandler(value);
         }

         void IBackgroundTask.RemoveStatusChangedHandler(EventHandler value)
         {
            if (actualTask != null) actualTask.RemoveStatusChangedHandler(value);
         }

         /// <summary>
         /// Cancel, pause, resume and start are forwarded only when a task exists; for a finished
         /// item they do nothing.
         /// </summary>
         void IBackgroundTask.Cancel()
         {
            if (actualTask != null)
               actualTask.Cancel();
         }

         void IBackgroundTask.Pause()
         {
            if (actualTask != null)
               actualTask.Pause();
         }

         void IBackgroundTask.Resume()
         {
            if (actualTask != null)
               actualTask.Resume();
         }

         void IBackgroundTask.Start()
         {
            if (actualTask != null)
               actualTask.Start();
         }

         #endregion
      }

      #endregion
   }
}
