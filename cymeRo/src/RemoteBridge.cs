using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;

internal sealed partial class RemoteBridge
{
	private Func<string, Hashtable, Hashtable> requestHandler;

	private static Type serviceType;

	private readonly object syncRoot = new object();

	public RemoteBridge()
	{
	}

	private static readonly object staticSyncRoot = new object();

	public bool Initialize(string name, int id, Version version, Uri address, Action onCompleted)
	{
		object[] arguments = { this, name, id, version, address, onCompleted };
		return (bool)DynamicInvoker.GetExecutor().Invoke(DynamicInvoker.GetCodeStream(), "Z\\F0eK7\\Xn", arguments);
	}

	public Configuration2 GetConfiguration()
	{
		object[] arguments = { this };
		return (Configuration2)DynamicInvoker.GetExecutor().Invoke(DynamicInvoker.GetCodeStream(), "!euD^K7\\Xp", arguments);
	}

	private void LogWarning(Exception exception)
	{
		Trace.TraceWarning(exception.Message);
	}

	public string FormatMessage(bool isError, string title, string text, string details)
	{
		object[] arguments = { this, isError, title, text, details };
		return (string)DynamicInvoker.GetExecutor().Invoke(DynamicInvoker.GetCodeStream(), "?&\"&dK7\\Xr", arguments);
	}

	public string ResolveName(bool isShort, string name)
	{
		object[] arguments = { this, isShort, name };
		return (string)DynamicInvoker.GetExecutor().Invoke(DynamicInvoker.GetCodeStream(), "s+Z5\\K7\\X]", arguments);
	}

	public void Shutdown()
	{
		object[] arguments = { this };
		DynamicInvoker.GetExecutor().Execute(DynamicInvoker.GetCodeStream(), "\"GVV`K7\\Xh", arguments);
	}

	public string GetVersionText()
	{
		object[] arguments = { this };
		return (string)DynamicInvoker.GetExecutor().Invoke(DynamicInvoker.GetCodeStream(), "CkdXsK7\\X^", arguments);
	}

	public KeyValuePair<bool, string> ReadStatus(string key)
	{
		object[] arguments = { this, key };
		return (KeyValuePair<bool, string>)DynamicInvoker.GetExecutor().Invoke(DynamicInvoker.GetCodeStream(), "+GPT'K7\\X`", arguments);
	}

	public Action CreateHandler(string key, Action<bool, string> callback)
	{
		object[] arguments = { this, key, callback };
		return (Action)DynamicInvoker.GetExecutor().Invoke(DynamicInvoker.GetCodeStream(), "ItiZ1K7\\Xc", arguments);
	}

	public bool TryGetPayload(string text, out string name, out ushort code, out string value)
	{
		object[] arguments = { this, text, null, (ushort)0, null };
		ExportExecutor executor = DynamicInvoker.GetExecutor();
		Stream codeStream = DynamicInvoker.GetCodeStream();
		try
		{
			return (bool)executor.Invoke(codeStream, "", arguments);
		}
		finally
		{
			name = (string)arguments[2];
			code = (ushort)arguments[3];
			value = (string)arguments[4];
		}
	}

	public string GetSessionToken(string key)
	{
		object[] arguments = { this, key };
		return (string)DynamicInvoker.GetExecutor().Invoke(DynamicInvoker.GetCodeStream(), "5_auGK7\\[H", arguments);
	}

	private void Refresh()
	{
		object[] arguments = { this };
		DynamicInvoker.GetExecutor().Execute(DynamicInvoker.GetCodeStream(), "K8,)5K7\\Xl", arguments);
	}

	private Hashtable SendRequest(string command, Hashtable parameters)
	{
		object[] arguments = { this, command, parameters };
		return (Hashtable)DynamicInvoker.GetExecutor().Invoke(DynamicInvoker.GetCodeStream(), ";hg!ZK7\\[P", arguments);
	}

	private static Type LoadServiceType()
	{
		return (Type)DynamicInvoker.GetExecutor().Invoke(DynamicInvoker.GetCodeStream(), "TSA/RK7\\[R", null);
	}

	private static Stream OpenResourceStream()
	{
		return (Stream)DynamicInvoker.GetExecutor().Invoke(DynamicInvoker.GetCodeStream(), "P(n[DK7\\XW", null);
	}

	private static byte[] ReadBytes(Stream stream)
	{
		object[] arguments = { stream };
		return (byte[])DynamicInvoker.GetExecutor().Invoke(DynamicInvoker.GetCodeStream(), "\"GVV`K7\\XZ", arguments);
	}

	private static Assembly LoadAssembly(byte[] data)
	{
		object[] arguments = { data };
		return (Assembly)DynamicInvoker.GetExecutor().Invoke(DynamicInvoker.GetCodeStream(), "XbMO_K7\\ZM", arguments);
	}

	private static Type FindServiceType(Assembly assembly)
	{
		object[] arguments = { assembly };
		return (Type)DynamicInvoker.GetExecutor().Invoke(DynamicInvoker.GetCodeStream(), "Bnh=pK7\\ZR", arguments);
	}

	private static MethodInfo FindEntryMethod(Type type)
	{
		object[] arguments = { type };
		return (MethodInfo)DynamicInvoker.GetExecutor().Invoke(DynamicInvoker.GetCodeStream(), "%>KRiK7\\ZV", arguments);
	}

	public static bool IsSupported()
	{
		return (bool)DynamicInvoker.GetExecutor().Invoke(DynamicInvoker.GetCodeStream(), "B82+nK7\\ZZ", null);
	}

	public sealed class Configuration2
	{
		public readonly SourceKind source;

		public readonly TargetKind target;

		public readonly int majorVersion;

		public readonly int minorVersion;

		public readonly string label;

		public readonly bool isEnabled;

		public readonly Guid identifier;

		public readonly string description;

		public Configuration2(string source, string target, int majorVersion, int minorVersion, string label, bool isEnabled, Guid identifier, string description)
		{
			this.source = ParseSource(source);
			this.target = ParseTarget(target);
			this.majorVersion = majorVersion;
			this.minorVersion = minorVersion;
			this.label = label;
			this.isEnabled = isEnabled;
			this.identifier = identifier;
			this.description = description;
		}

		public static readonly Configuration2 Empty = new Configuration2(EncryptedResourceLoader.GetString(382316243), EncryptedResourceLoader.GetString(382316038), 0, -1, string.Empty, false, Guid.Empty, null);

		private static SourceKind ParseSource(string text)
		{
			object[] arguments = { text };
			return (SourceKind)DynamicInvoker.GetExecutor().Invoke(DynamicInvoker.GetCodeStream(), "MM?h<K7\\Z^", arguments);
		}

		private static TargetKind ParseTarget(string text)
		{
			object[] arguments = { text };
			return (TargetKind)DynamicInvoker.GetExecutor().Invoke(DynamicInvoker.GetCodeStream(), "mY6FKK7\\Z/", arguments);
		}

		public bool IsReady()
		{
			object[] arguments = { this };
			return (bool)DynamicInvoker.GetExecutor().Invoke(DynamicInvoker.GetCodeStream(), ":PORVK7\\Z0", arguments);
		}

		public bool IsValid()
		{
			object[] arguments = { this };
			return (bool)DynamicInvoker.GetExecutor().Invoke(DynamicInvoker.GetCodeStream(), "dtWR0K7\\Z1", arguments);
		}

		public bool IsActive()
		{
			object[] arguments = { this };
			return (bool)DynamicInvoker.GetExecutor().Invoke(DynamicInvoker.GetCodeStream(), "FbYU'K7\\Z1", arguments);
		}

		public TargetKind GetTarget()
		{
			object[] arguments = { this };
			return (TargetKind)DynamicInvoker.GetExecutor().Invoke(DynamicInvoker.GetCodeStream(), ".#*G/K7\\Xt", arguments);
		}
	}
}
