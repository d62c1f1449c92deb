using System;
using System.IO;
using cymeRo.Core;
using Newtonsoft.Json;
using cytaRia;

internal sealed partial class PlayerCommandHandler : ViewModelHostBase
{
	/// <summary>
	/// JSON argument shapes for remote player commands.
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
		/// Deserialisation fails when the file path is absent.
		/// </summary>
		[JsonProperty("filePath", Required = Required.Always)]
		public string FilePath
		{
			get;
			set;
		}
	}

	/// <summary>
	/// Throws when the file is missing, then clears the read-only flag on it.
	/// </summary>
	private void OpenRecording(string a)
	{
		if (!System.IO.File.Exists(a))
		{
			throw new System.ApplicationException(string.Format(EncryptedResourceLoader.GetString(382307581), a));
		}
		ServiceLocator.GetRequiredService<IFileOperations>().SetReadOnly(a, false);
	}

	/// <summary>
	/// Every command first switches the UI to the play tab, then dispatches by command name; an
	/// unknown name throws.
	/// </summary>
	public override ApiResponse CreateProcessor(CallbackArgs a)
	{
		// View model state is touched only on the UI dispatcher.
		InvokeActionOnDispatcher(delegate
		{
			GetViewModel().Player.IsPlayTabSelected = true;
		});
		string command = a.GetCommandName();
		if (command == EncryptedResourceLoader.GetString(382306098))
		{
			// This command runs directly, not on the dispatcher.
			return ivr(a);
		}
		if (command == EncryptedResourceLoader.GetString(382306112))
		{
			return InvokeFuncOnDispatcher(() => ivs(a));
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
			return InvokeFuncOnDispatcher(() => ivt(a));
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
