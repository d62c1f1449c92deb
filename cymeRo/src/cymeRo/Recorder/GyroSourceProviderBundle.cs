/*
 * Gathers the PS Move, Wii and Joy-Con gyro-source providers into one lazily built, process-wide
 * bundle. The first GetInstance call runs CreateInstance, which builds the bundle and, when an
 * IAppHost service exists, arranges for the bundle to be disposed when the WPF application exits.
 * EnumerateGyroSources collects sources from every provider that was created, and
 * GetPairingProviders yields those reporting SupportsPairing. After Dispose, both return nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using cytaRia;
using cymeRo.Base.GyroSource;
using cymeRo.JoyCon;
using cymeRo.PsMove;
using cymeRo.WiiMotionPlus;

namespace cymeRo.Recorder
{
  internal sealed class GyroSourceProviderBundle : IDisposable
  {
    /// <summary>
    /// Created with thread safety on, so concurrent first calls build one bundle. The factory runs
    /// on the first Value access, which comes after the static constructor has assigned
    /// providerEntries and trace; the constructor and AddProvider rely on both.
    /// </summary>
    private static readonly Lazy<GyroSourceProviderBundle> instance;
    private static readonly GyroSourceProviderBundle.ProviderEntry[] providerEntries;
    private static readonly TraceWriter trace;
    private readonly List<IGyroSourceProvider> providers = new List<IGyroSourceProvider>();

    private GyroSourceProviderBundle()
    {
      // Entries are tried in array order. A factory that throws or returns null adds nothing, so
      // providers can end up with fewer than three items.
      foreach (GyroSourceProviderBundle.ProviderEntry providerEntry in GyroSourceProviderBundle.providerEntries)
        this.AddProvider(providerEntry);
    }

    static GyroSourceProviderBundle()
    {
      GyroSourceProviderBundle.instance = new Lazy<GyroSourceProviderBundle>(new Func<GyroSourceProviderBundle>(GyroSourceProviderBundle.CreateInstance), true);
      GyroSourceProviderBundle.providerEntries = new GyroSourceProviderBundle.ProviderEntry[3]
      {
        new GyroSourceProviderBundle.ProviderEntry()
        {
          DisplayName = EncryptedResourceLoader.GetString(382284066),
          Factory = new Func<IGyroSourceProvider>(GyroSourceProviderBundle.ProviderFactories.Instance.CreatePsMoveProvider)
        },
        new GyroSourceProviderBundle.ProviderEntry()
        {
          DisplayName = EncryptedResourceLoader.GetString(382284107),
          Factory = new Func<IGyroSourceProvider>(GyroSourceProviderBundle.ProviderFactories.Instance.CreateWiiProvider)
        },
        new GyroSourceProviderBundle.ProviderEntry()
        {
          DisplayName = EncryptedResourceLoader.GetString(382284118),
          Factory = new Func<IGyroSourceProvider>(GyroSourceProviderBundle.ProviderFactories.Instance.CreateJoyConProvider)
        }
      };
      GyroSourceProviderBundle.trace = new TraceWriter(typeof (GyroSourceProviderBundle));
    }

    public static GyroSourceProviderBundle GetInstance()
    {
      return GyroSourceProviderBundle.instance.Value;
    }

    private static GyroSourceProviderBundle CreateInstance()
    {
      GyroSourceProviderBundle.ShutdownHook shutdownHook = new GyroSourceProviderBundle.ShutdownHook();
      shutdownHook.Bundle = new GyroSourceProviderBundle();
      shutdownHook.Service = ServiceLocator.GetService<IAppHost>();
      // Without a host service the bundle is never disposed automatically. BeginInvoke only queues
      // the registration on the host's dispatcher, so the bundle is returned before the Exit
      // handler is attached.
      if (shutdownHook.Service != null)
        shutdownHook.Service.GetDispatcher().BeginInvoke(new Action(shutdownHook.RegisterExitHandler), Array.Empty<object>());
      return shutdownHook.Bundle;
    }

    public void Dispose()
    {
      // Each provider is disposed through a cast to IDisposable. Clearing the list afterwards
      // makes later enumerations and pairing queries come back empty.
      foreach (IDisposable disposable in this.providers)
        disposable.Dispose();
      this.providers.Clear();
    }

    public IEnumerable<IGyroSource> EnumerateGyroSources()
    {
      List<IGyroSource> gyroSourceList = new List<IGyroSource>();
      foreach (IGyroSourceProvider gyroSourceProvider in this.providers)
      {
        try
        {
          // A provider that throws is logged with its type name and skipped, so one failing device
          // family does not hide the sources of the others.
          gyroSourceList.AddRange(gyroSourceProvider.Enumerate());
        }
        catch (Exception ex)
        {
          GyroSourceProviderBundle.trace.Warning(ex, EncryptedResourceLoader.GetString(382284159), gyroSourceProvider.GetType().Name);
        }
      }
      return gyroSourceList.AsReadOnly();
    }

    public IEnumerable<IGyroSourceProvider> GetPairingProviders()
    {
      // The filter delegate is built once and kept in a static field. The Where result is
      // deferred, so it filters the live list each time the caller enumerates.
      Func<IGyroSourceProvider, bool> filter = GyroSourceProviderBundle.ProviderFactories.CachedFilter;
      if (filter == null)
      {
        filter = new Func<IGyroSourceProvider, bool>(GyroSourceProviderBundle.ProviderFactories.Instance.SupportsPairingFilter);
        GyroSourceProviderBundle.ProviderFactories.CachedFilter = filter;
      }
      return this.providers.Where<IGyroSourceProvider>(filter);
    }

    private void AddProvider(GyroSourceProviderBundle.ProviderEntry providerEntry)
    {
      IGyroSourceProvider gyroSourceProvider;
      try
      {
        // A throwing factory is logged with the entry's display name and skipped. A null result is
        // dropped without a log entry.
        gyroSourceProvider = providerEntry.Factory();
      }
      catch (Exception ex)
      {
        GyroSourceProviderBundle.trace.Warning(ex, EncryptedResourceLoader.GetString(382283949), providerEntry.DisplayName);
        return;
      }
      if (gyroSourceProvider != null)
        this.providers.Add(gyroSourceProvider);
    }

    private sealed class ShutdownHook
    {
      public IAppHost Service;
      public GyroSourceProviderBundle Bundle;
      // Held as a Delegate: a field of the WPF handler type would keep this class from loading where WPF is absent
      // (Mono), even when no host is there to hook.
      public Delegate ExitHandler;

      internal void RegisterExitHandler()
      {
        Application application = this.Service.GetApplication();
        // The handler delegate is created on the first registration and reused on later calls.
        if (this.ExitHandler == null)
          this.ExitHandler = new ExitEventHandler(this.HandleExit);
        application.Exit += (ExitEventHandler)this.ExitHandler;
      }

      internal void HandleExit(object sender, ExitEventArgs e)
      {
        this.Bundle.Dispose();
      }
    }

    [Serializable]
    private sealed class ProviderFactories
    {
      public static Func<IGyroSourceProvider, bool> CachedFilter;
      public static readonly GyroSourceProviderBundle.ProviderFactories Instance = new GyroSourceProviderBundle.ProviderFactories();

      internal bool SupportsPairingFilter(IGyroSourceProvider provider)
      {
        return provider.SupportsPairing;
      }

      internal IGyroSourceProvider CreatePsMoveProvider()
      {
        return PsGyroSourceProvider.Instance;
      }

      internal IGyroSourceProvider CreateWiiProvider() => WiiGyroSourceProvider.Instance;

      internal IGyroSourceProvider CreateJoyConProvider() => JoyConGyroSourceProvider.Instance;
    }

    private sealed class ProviderEntry
    {
      public string DisplayName;
      public Func<IGyroSourceProvider> Factory;
    }
  }
}
