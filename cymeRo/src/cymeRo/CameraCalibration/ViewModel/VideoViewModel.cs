/*
 * Lets the user pick a video, convert it first when needed, and open it through a chain of reader,
 * player, single colour channel and screen. The whole chain is built before the current video is
 * closed, so a failed open leaves the current video open and releases the partly built pieces.
 * Closing clears the screens, detaches the player from the shared playback controller and disposes
 * the player and reader. Single frames can be exported as bitmaps by briefly sending the channel's
 * output to a converter.
 */
using System;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using System.Collections.Generic;
using cymeRo.ViewModel;
using zensaNix;
using zensaNix.VideoPanel;
using cytaRia;

namespace cymeRo.CameraCalibration.ViewModel
{
	internal class VideoViewModel:ViewModelBase,IDisposable
	{
		public VideoViewModel(PlaybackController playback)
		{
			this.playback = playback;
			this.openVideoCommand=new DelegateCommand(OpenVideo);
		}
		
		private static readonly TraceWriter trace=new TraceWriter(typeof(VideoViewModel));
		private IFrameSource reader;
		private DeviceSource channel;
		private readonly PlaybackController playback;
		private IReadOnlyList<VideoPanelScreen> screens;
		private string videoFileName;
		private readonly ICommand openVideoCommand;
		private EventHandler videoOpened;
		/// <summary>
		/// Used only when the chosen file needs converting: it is passed to the conversion step as
		/// its compression quality.
		/// </summary>
		private int jpegCompressionQuality=80;
		
		public void Dispose()
		{
			CloseVideo();
		}

		public PlaybackController Playback { get { return playback; } }
		public IReadOnlyList<VideoPanelScreen> Screens { get { return screens; } private set { SetPropertyValue(value,ref screens); } }
		public string VideoFileName { get { return videoFileName; } private set { SetPropertyValue(value,ref videoFileName); } }
		public ICommand OpenVideoCommand { get { return openVideoCommand; } }
		public event EventHandler VideoOpened { add { videoOpened+=value; } remove { videoOpened-=value; } }

		public int JpegCompressionQuality { get { return jpegCompressionQuality; } set { SetPropertyValue(value,ref jpegCompressionQuality); } }

		/// <summary>
		/// The conversion is awaited, and no state of this object changes until every step of the
		/// chain has produced its object.
		/// </summary>
		private async void OpenVideo()
		{
			bool converted;
			string fileName=OpenVideoWorkflow.SelectFileName(out converted);
			if(fileName==null)
				return;
			if(converted) {
				bool convertSucceeded=false;
				// A null conversion leaves convertSucceeded false, so the method returns without
				// opening anything.
				OpenVideoWorkflow.VideoConversionItem conversion=OpenVideoWorkflow.BeginConvertVideo(fileName,JpegCompressionQuality,false);
				if(conversion!=null) {
					fileName=conversion.DestinationFileName;
					convertSucceeded=await conversion.WaitUntilConverted();
				}
				if(!convertSucceeded)
					return;
			}
			bool openSucceeded=false;
			// Each step runs only if the one before it returned an object of the expected type, so
			// any null result stops the chain there.
			if(OpenVideoWorkflow.OpenVideo(fileName) is IFrameSource reader) {
			if(OpenVideoWorkflow.CreatePlayer(reader,null,false) is FramePlayer player) {
			if(OpenVideoWorkflow.GetSingleColorChannel(player) is DeviceSource channel) {
			if(OpenVideoWorkflow.CreateVideoScreen(new DeviceSource[] { channel },null) is VideoPanelScreen screen) {
				// The old video is closed only now, once all four objects exist.
				CloseVideo();
				this.reader=reader;
				this.Playback.Player=player;
				this.channel=channel;
				this.Screens=new[] { screen };
				openSucceeded=true;
				this.VideoFileName=fileName;
				// Raised last, so handlers already see the new Screens, VideoFileName and player.
				videoOpened?.Invoke(this,EventArgs.Empty);
			}
			}
			// Reached when the channel or screen step failed. The player built here is released;
			// the reader is released separately below.
			if(!openSucceeded)
				ApplicationHelpers.DisposeChildren(player);
			}
			if(!openSucceeded)
				DisposableHelper.SafeDispose(reader);
			}
		}
		public void CloseVideo()
		{
			this.Screens=null;
			// The player is read before Playback.Player is cleared so that it can still be
			// disposed.
			var player=this.Playback.Player;
			this.Playback.Player=null;
			DisposableHelper.SafeDispose(player,reader);
			this.VideoFileName=null;
		}
		public System.Windows.Media.Imaging.BitmapSource CreateFrameBitmap(int frameIndex)
		{
			// channel is set only by a successful open.
			if(channel==null)
				throw new InvalidOperationException("channel==null");
			var exporter=new BitmapFrameConverter();
			// The current sink is saved and restored after the render, so normal display continues
			// to receive frames.
			IFrameSink currentRenderer=channel.GetActiveSink();
			channel.SetActiveSink(exporter);
			Playback.Player.RenderFrame(frameIndex);
			channel.SetActiveSink(currentRenderer);
			return exporter.CreateBitmap();
		}
	}
}
