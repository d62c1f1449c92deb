/*
 * Manages one video source provider, found by reflection on a given type, and tracks whether it is
 * active, its last checked availability and the enumerator that lists its sources. The active flag
 * is persisted per user under the provider assembly's file name. EnumerateSources checks the
 * active state and availability under _syncRoot and registers any queued assembly arguments. It
 * then obtains an enumerator outside the lock, swaps it in, and returns cached wrappers for the
 * sources. Refresh and ReleaseEnumerator change the persisted state and report whether a framework
 * reload is needed, and availability changes are announced through a handler list updated without
 * locks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;

using cymeRo.Base.VideoSource;
using cymeRo.WebCam;
using cytaRia;

internal sealed class VideoSourceHandle : IDisposable
{
	/// <summary>
	/// Returns the child handles of a given handle; Refresh releases the enumerator of each one.
	/// </summary>
	private readonly Func<VideoSourceHandle, IEnumerable<VideoSourceHandle>> _childProvider;

	private readonly bool _defaultEnabled;

	private readonly IVideoSourceProvider _provider;

	private readonly string _providerName;

	private readonly object _syncRoot = new object();

	private readonly List<ValueTuple<string, string>> _pendingArguments = new List<ValueTuple<string, string>>();

	/// <summary>
	/// Volatile because Enable writes it and ReleaseEnumerator reads it without taking _syncRoot.
	/// </summary>
	private volatile bool _enabled;

	private IVideoSourceEnumerator _enumerator;

	private bool _isActive;

	/// <summary>
	/// Set once EnumerateSources gets past the availability check; together with _enabled it
	/// decides whether releasing the enumerator needs a framework reload.
	/// </summary>
	private volatile bool _wasEnumerated;

	/// <summary>
	/// Maps each raw source to its wrapper, so repeated enumerations return the same wrapper
	/// objects; it is guarded by locking the dictionary itself, not _syncRoot.
	/// </summary>
	private readonly Dictionary<IVideoSource, IVideoSource> _wrappedSources = new Dictionary<IVideoSource, IVideoSource>();

	private readonly Type _sourceProviderType;

	/// <summary>
	/// Null while the handle is inactive, because CheckProviderAvailability stores null in that
	/// case.
	/// </summary>
	private ProviderAvailability? _availability;

	private string _availabilityDetail;

	private EventHandler _availabilityChanged;

	public VideoSourceHandle(Type sourceProviderType, Func<VideoSourceHandle, IEnumerable<VideoSourceHandle>> childProvider, bool defaultEnabled)
	{
		_sourceProviderType = sourceProviderType;
		_childProvider = childProvider;
		_defaultEnabled = defaultEnabled;
		_provider = GetProvider(sourceProviderType);
		// The persisted-state key is the assembly file name without extension, e.g. a provider in
		// X.dll uses "X".
		_providerName = System.IO.Path.GetFileNameWithoutExtension(sourceProviderType.Assembly.Location);
		// Must follow the assignments of _provider and _providerName, which ReadActiveState and
		// CheckProviderAvailability use.
		_isActive = ReadActiveState();
		CheckProviderAvailability();
	}

	public Type GetSourceType()
	{
		return _sourceProviderType;
	}

	public bool IsActive
	{
		get
		{
			object providerSyncObj = _syncRoot;
			bool lockTaken = false;
			try
			{
				Monitor.Enter(providerSyncObj, ref lockTaken);
				return _isActive;
			}
			finally
			{
				if (lockTaken)
				{
					Monitor.Exit(providerSyncObj);
				}
			}
		}
		// Availability is rechecked only on a real change, and after the lock is released, so the
		// availability handlers never run while _syncRoot is held.
		private set
		{
			bool stateChanged = false;
			lock (_syncRoot)
			{
				if (value != _isActive)
				{
					_isActive = value;
					stateChanged = true;
				}
			}
			if (stateChanged)
			{
				CheckProviderAvailability();
			}
		}
	}

	/// <summary>
	/// Persists true first, then releases every child's enumerator, which persists false and
	/// deactivates each child, and ORs their reload flags. This handle becomes active only if no
	/// child needs a reload: with two children, one enumerated and enabled, the flag is true and
	/// IsActive is left unchanged.
	/// </summary>
	public void Refresh(out bool isFrameworkReloadRequired)
	{
		SaveActiveState(true);
		isFrameworkReloadRequired = false;
		foreach (VideoSourceHandle provider in EnumerateChildren())
		{
			bool isShutdownRequired;
			provider.ReleaseEnumerator(out isShutdownRequired);
			isFrameworkReloadRequired = isFrameworkReloadRequired | isShutdownRequired;
		}
		if (!isFrameworkReloadRequired)
		{
			IsActive = true;
		}
	}

	public void ReleaseEnumerator()
	{
		bool tmp7;
		ReleaseEnumerator(out tmp7);
	}

	/// <summary>
	/// Reports a reload only when this handle was enumerated and enabled; setting IsActive to false
	/// also rechecks availability, which then stores null.
	/// </summary>
	private void ReleaseEnumerator(out bool isFrameworkReloadRequired)
	{
		SaveActiveState(false);
		lock (_syncRoot)
		{
			if (_enumerator != null)
			{
				_enumerator.Dispose();
				_enumerator = null;
			}
		}
		IsActive = false;
		isFrameworkReloadRequired = _wasEnumerated && _enabled;
	}

	/// <summary>
	/// The pair is queued and passed to the AssemblyResolver on the next EnumerateSources that gets
	/// past the availability check; returns this for chaining.
	/// </summary>
	public VideoSourceHandle AddArgument(string captionKey, string messageKey)
	{
		object providerSyncObj = _syncRoot;
		bool lockTaken = false;
		try
		{
			Monitor.Enter(providerSyncObj, ref lockTaken);
			_pendingArguments.Add(ValueTuple.Create(captionKey, messageKey));
		}
		finally
		{
			if (lockTaken)
			{
				Monitor.Exit(providerSyncObj);
			}
		}
		return this;
	}

	public VideoSourceHandle Enable()
	{
		_enabled = true;
		return this;
	}

	/// <summary>
	/// Only the enumerator is disposed; the persisted state and the wrapped sources are left as
	/// they are.
	/// </summary>
	public void Dispose()
	{
		object providerSyncObj = _syncRoot;
		bool lockTaken = false;
		try
		{
			Monitor.Enter(providerSyncObj, ref lockTaken);
			var tmp = _enumerator;
			if (tmp != null)
			{
				tmp.Dispose();
			}
			_enumerator = null;
		}
		finally
		{
			if (lockTaken)
			{
				Monitor.Exit(providerSyncObj);
			}
		}
	}

	public IEnumerable<VideoSourceHandle> EnumerateChildren()
	{
		return _childProvider(this);
	}

	public string Name
	{
		get
		{
			return _provider.Name;
		}
	}

	public IReadOnlyCollection<VideoDeviceModelInfo> GetSupportedDevices()
	{
		return _provider.SupportedDevices;
	}

	public string DownloadLink
	{
		get
		{
			return _provider.DownloadLink;
		}
	}

	public IReadOnlyCollection<string> InstallationItems
	{
		get
		{
			return _provider.InstallationItems;
		}
	}

	public ProviderAvailability? GetAvailability()
	{
		object providerSyncObj = _syncRoot;
		bool lockTaken = false;
		try
		{
			Monitor.Enter(providerSyncObj, ref lockTaken);
			return _availability;
		}
		finally
		{
			if (lockTaken)
			{
				Monitor.Exit(providerSyncObj);
			}
		}
	}

	public string GetAvailabilityDetail()
	{
		object providerSyncObj = _syncRoot;
		bool lockTaken = false;
		try
		{
			Monitor.Enter(providerSyncObj, ref lockTaken);
			return _availabilityDetail;
		}
		finally
		{
			if (lockTaken)
			{
				Monitor.Exit(providerSyncObj);
			}
		}
	}

	/// <summary>
	/// Lock-free update: Combine is retried until CompareExchange confirms that no other thread
	/// replaced the field in between; RemoveAvailabilityHandler uses the same loop with Remove.
	/// </summary>
	public void AddAvailabilityHandler(EventHandler eventHandler)
	{
		EventHandler oldValue = _availabilityChanged;
		EventHandler assumed;
		do
		{
			assumed = oldValue;
			EventHandler newNewValue = (EventHandler)Delegate.Combine(assumed, eventHandler);
			oldValue = Interlocked.CompareExchange<EventHandler>(ref _availabilityChanged, newNewValue, assumed);
		}
		while (oldValue != assumed);
	}

	public void RemoveAvailabilityHandler(EventHandler eventHandler)
	{
		EventHandler oldValue = _availabilityChanged;
		EventHandler assumed;
		do
		{
			assumed = oldValue;
			EventHandler newNewValue = (EventHandler)Delegate.Remove(assumed, eventHandler);
			oldValue = Interlocked.CompareExchange<EventHandler>(ref _availabilityChanged, newNewValue, assumed);
		}
		while (oldValue != assumed);
	}

	/// <summary>
	/// Returns an empty list when inactive or when the provider reports it is not installed, in a
	/// wrong version or unsupported on this OS (Error may still be retried); otherwise it swaps in a
	/// fresh enumerator and returns wrapped sources.
	/// </summary>
	public IEnumerable<IVideoSource> EnumerateSources()
	{
		object providerSyncObj = _syncRoot;
		bool lockTaken = false;
		IVideoSourceEnumerator enumerator;
		bool providerSet;
		List<IVideoSource> viSources;
		try
		{
			Monitor.Enter(providerSyncObj, ref lockTaken);
			if (!_isActive)
			{
				return Enumerable.Empty<IVideoSource>();
			}
			string message;
			ProviderAvailability availability = _provider.CheckAvailability(out message);
			// The stored availability is refreshed before returning, so handlers learn of the
			// status that blocked enumeration.
			if (availability == ProviderAvailability.NotSupportedForThisOsVersion || availability == ProviderAvailability.WrongVersion || availability == ProviderAvailability.NotInstalled)
			{
				CheckProviderAvailability();
				return Enumerable.Empty<IVideoSource>();
			}
			_wasEnumerated = true;

			// Queued arguments are registered once, under the lock and before the enumerator is
			// obtained; clearing the list stops them from being registered again.
			if (CollectionHelpers.ListHasItems(_pendingArguments))
			{
				var resolver = ServiceLocator.GetRequiredService<AssemblyResolver>();

				var e = _pendingArguments.GetEnumerator();
				try
				{
					while (e.MoveNext())
					{
						ValueTuple<string, string> argument = e.Current;
						resolver.RegisterAssembly(argument.Item1, argument.Item2, EncryptedResourceLoader.GetString(382319004), EncryptedResourceLoader.GetString(382318994));
					}
				}
				finally
				{
					e.Dispose();
				}
				_pendingArguments.Clear();
			}
		}
		finally
		{
			if (lockTaken)
			{
				Monitor.Exit(providerSyncObj);
			}
		}
		// The enumerator is obtained outside the lock, so concurrent callers may each get one; the
		// next locked block decides which one is kept.
		IWebCamVideoSourceEnumerator webCamEnumerator = _provider.RequiresWebCamEnumerator ? WebCamVideoSourceProvider.Instance.TryGetEnumerator() : null;
		enumerator = _provider.TryGetEnumerator(webCamEnumerator);
		providerSet = false;
		providerSyncObj = _syncRoot;
		lockTaken = false;
		try
		{
			Monitor.Enter(providerSyncObj, ref lockTaken);
			// A different enumerator, including null replacing a non-null one, disposes and
			// replaces the old one and sets providerSet. When both are the same object,
			// providerSet is true only when both are null.
			if (enumerator != _enumerator)
			{
				if (_enumerator != null)
				{
					_enumerator.Dispose();
				}

				_enumerator = enumerator;
				providerSet = true;
			}
			else
			{
				providerSet = _enumerator == null;
			}
		}
		finally
		{
			if (lockTaken)
			{
				Monitor.Exit(providerSyncObj);
			}
		}
		// Availability is recomputed and announced only when the stored enumerator changed or is
		// still null.
		if (providerSet)
		{
			CheckProviderAvailability();
		}
		// A null enumerator or a null list both give an empty result.
		IEnumerable<IVideoSource> rawSources = enumerator != null ? enumerator.Enumerate() : null;
		IEnumerable<IVideoSource> result;
		if (rawSources != null)
		{
			result = rawSources;
		}
		else
		{
			result = Enumerable.Empty<IVideoSource>();
		}
		IEnumerable<IVideoSource> sources = result;
		// Materialized so that WrapSources can call Contains repeatedly on a stable list.
		viSources = sources.ToList();
		return WrapSources(viSources);
	}

	private IEnumerable<IVideoSource> WrapSources(List<IVideoSource> sources)
	{
		Dictionary<IVideoSource, IVideoSource> cache = _wrappedSources;
		List<IVideoSource> preLock;

		bool lockTaken = false;
		try
		{
			Monitor.Enter(cache, ref lockTaken);
			IVideoSource wrapped;
			// Iterating over a copy allows removal from the dictionary; wrappers of sources that
			// are no longer reported are detached and dropped.
			foreach (KeyValuePair<IVideoSource, IVideoSource> cacheEntry in _wrappedSources.ToList())
			{
				if (!sources.Contains(cacheEntry.Key))
				{
					VideoSourceExtensions.DetachFromSource(cacheEntry.Value);
					_wrappedSources.Remove(cacheEntry.Key);
				}
			}
			preLock = new List<IVideoSource>();
			// Known sources reuse their wrapper and new ones get a fresh wrapper; the result keeps
			// the order of sources.
			foreach (IVideoSource entry in sources)
			{
				if (!_wrappedSources.TryGetValue(entry, out wrapped))
				{
					wrapped = VideoSourceExtensions.ToWrappedSource(entry);
					_wrappedSources.Add(entry, wrapped);
				}
				preLock.Add(wrapped);
			}
		}
		finally
		{
			if (lockTaken)
			{
				Monitor.Exit(cache);
			}
		}
		return preLock;
	}

	private void CheckProviderAvailability()
	{
		// The detail stays empty when the handle is inactive, since the provider is not queried
		// then.
		string unavailabilityReason = string.Empty;
		ProviderAvailability? availability;
		if (!IsActive)
		{
			ProviderAvailability? value = null;
			availability = value;
		}
		else
		{
			ProviderAvailability value2 = _provider.CheckAvailability(out unavailabilityReason);
			availability = value2;
		}
		ProviderAvailability? remoteAvailability = availability;
		lock (_syncRoot)
		{
			_availability = remoteAvailability;
			_availabilityDetail = unavailabilityReason;
		}
		// The handler is read into a local once, so a removal between the null check and the call
		// cannot leave a null delegate to invoke.
		EventHandler ieHandler = _availabilityChanged;
		if (ieHandler != null)
		{
			ieHandler(this, EventArgs.Empty);
		}
	}

	/// <summary>
	/// First throws InvalidOperationException when the type has no such field; a field holding null
	/// gives a null provider.
	/// </summary>
	private static IVideoSourceProvider GetProvider(Type sourceProviderType)
	{
		// The field is found by its type, as the provider's public static IVideoSourceProvider.
		return sourceProviderType.GetFields(BindingFlags.Static | BindingFlags.Public).First(f => typeof(IVideoSourceProvider).IsAssignableFrom(f.FieldType)).GetValue(null) as IVideoSourceProvider;
	}

	private void SaveActiveState(bool isActive)
	{
		RegistryHelper.StoreValueForCurrentUser(_providerName, isActive);
	}

	/// <summary>
	/// _defaultEnabled is passed to RestoreBooleanValue as the default value.
	/// </summary>
	private bool ReadActiveState()
	{
		return RegistryHelper.RestoreBooleanValue(_providerName, _defaultEnabled);
	}
}
