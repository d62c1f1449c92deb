/*
 * Handles named player commands from an API callback by acting on the main window's player view
 * model. CreateProcessor first selects the play tab. It then compares the command name with fixed
 * strings and runs the matching action, with view-model work marshalled onto the dispatcher. An
 * unknown name throws ArgumentOutOfRangeException. Commands with data parse a JSON body into the
 * small private argument classes.
 */
using System;
using System.IO;
using System.Windows.Threading;
using cymeRo.Core;
using Newtonsoft.Json;
using cytaRia;
using cymeRo.ViewModel;

internal sealed partial class PlayerCommandHandler : ViewModelHostBase
{
	public PlayerCommandHandler(Dispatcher dispatcher, MainWindowViewModel mainWindowViewModel)
		: base(dispatcher, mainWindowViewModel)
	{
	}

	/// <summary>
	/// A missing frameIndex leaves the default 0.
	/// </summary>
	private class FrameSelectArguments
	{
		[JsonProperty("frameIndex")]
		public int FrameIndex
		{
			get;
			set;
		}
	}

	/// <summary>
	/// Missing fields fall back to 0 and false.
	/// </summary>
	private class PlayerModeArguments
	{
		[JsonProperty("screensInRow")]
		public int ScreensInRow
		{
			get;
			set;
		}

		[JsonProperty("hideBackground")]
		public bool HideBackground
		{
			get;
			set;
		}
	}

	private class OpenPlayerArguments
	{
		/// <summary>
		/// Required.Always makes deserialization fail when filePath is absent or null.
		/// </summary>
		[JsonProperty("filePath", Required = Required.Always)]
		public string FilePath
		{
			get;
			set;
		}
	}

	/// <summary>
	/// Opens the recording in the player (on the dispatcher).
	/// </summary>
	private ApiResponse OpenPlayer(CallbackArgs args)
	{
		// Arguments are parsed before the dispatcher call; only the file work runs on the
		// dispatcher.
		var arguments = args.GetArguments<OpenPlayerArguments>(true);
		return InvokeActionOnDispatcher(() => OpenRecording(arguments.FilePath));
	}

	private ApiResponse SelectFrame(CallbackArgs args)
	{
		var arguments = args.GetArguments<FrameSelectArguments>(true);
		// This runs on the dispatcher because CreateProcessor calls it through
		// InvokeFuncOnDispatcher.
		GetViewModel().Player.PlaybackController.GoToFrame(arguments.FrameIndex);
		return ApiResponse.Ok;
	}

	/// <summary>
	/// The player's screens per row, and whether they hide the background.
	/// </summary>
	private ApiResponse SetPlayerMode(CallbackArgs args)
	{
		var arguments = args.GetArguments<PlayerModeArguments>(true);
		GetViewModel().Player.ScreenManager.ScreensInRow = arguments.ScreensInRow;
		GetViewModel().Player.PlaybackController.HideBackground = arguments.HideBackground;
		return ApiResponse.Ok;
	}

	private void OpenRecording(string filePath)
	{
		// A missing file raises ApplicationException with the path in its message.
		if (!System.IO.File.Exists(filePath))
		{
			throw new System.ApplicationException(string.Format(EncryptedResourceLoader.GetString(382307581), filePath));
		}
		// For an existing file, passes false to the registered IFileOperations service's
		// SetReadOnly.
		ServiceLocator.GetRequiredService<IFileOperations>().SetReadOnly(filePath, false);
	}

	public override ApiResponse CreateProcessor(CallbackArgs args)
	{
		// The tab is selected for every command, including an unknown one that then throws; this
		// call's result is ignored.
		InvokeActionOnDispatcher(delegate
		{
			GetViewModel().Player.IsPlayTabSelected = true;
		});
		// String == is ordinal and case-sensitive, and the names are checked in this fixed order,
		// so only the first match runs.
		string command = args.GetCommandName();
		if (command == EncryptedResourceLoader.GetString(382306098))
		{
			return OpenPlayer(args);
		}
		if (command == EncryptedResourceLoader.GetString(382306112))
		{
			// Frame selection and player mode return their own ApiResponse from the dispatcher;
			// the other commands return whatever InvokeActionOnDispatcher reports.
			return InvokeFuncOnDispatcher(() => SelectFrame(args));
		}
		if (command == EncryptedResourceLoader.GetString(382306170))
		{
			return InvokeActionOnDispatcher(delegate
			{
				GetViewModel().Player.PlaybackController.PlayBackward();
			});
		}
		if (command == EncryptedResourceLoader.GetString(382305926))
		{
			return InvokeActionOnDispatcher(delegate
			{
				GetViewModel().Player.PlaybackController.FrameForward();
			});
		}
		if (command == EncryptedResourceLoader.GetString(382306089))
		{
			return InvokeFuncOnDispatcher(() => SetPlayerMode(args));
		}
		if (command == EncryptedResourceLoader.GetString(382306265))
		{
			return InvokeActionOnDispatcher(delegate
			{
				GetViewModel().Player.PlaybackController.PlayForward();
			});
		}
		if (command == EncryptedResourceLoader.GetString(382304692))
		{
			return InvokeActionOnDispatcher(delegate
			{
				GetViewModel().Player.PlaybackController.FrameBackward();
			});
		}
		if (command == EncryptedResourceLoader.GetString(382304738))
		{
			return InvokeActionOnDispatcher(delegate
			{
				GetViewModel().Player.PlaybackController.Pause();
			});
		}
		throw new System.ArgumentOutOfRangeException(EncryptedResourceLoader.GetString(382304753));
	}
}
