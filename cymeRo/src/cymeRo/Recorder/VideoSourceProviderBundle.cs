using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Text;
using System.Windows;
using cytaRia;
using cymeRo.Base.VideoSource;
using cymeRo.WebCam;
using cymeRo.PsEye;
using cymeRo.Kinect4Azure;
using cymeRo.RealSense2;
using cymeRo.Astra;
using cymeRo.Xtion2;
using cymeRo.Xtion;
using cymeRo.KinectSdk;
using cymeRo.Libfreenect2;
using System.Reflection;

#nullable enable

namespace cymeRo.Recorder
{
    /// <summary>
    /// Пачка видеоисточников. Служит для обнаружения и видеоисточников и последующего создания экзепляров
    /// видеоисточников на их основе. Пачка строго-конкретная и жестко привязана к имеющимся возможностям
    /// приложения, а именно:
    /// - Предусмотрен механиз подавления дублирующегося обнаружения
    /// - Видеоисточники упорядочены особым образом; при конфликте остается активным тот, что стоит раньше
    /// </summary>
    internal sealed class VideoSourceProviderBundle
    {
        #region Singleton
        /// <summary>
        /// The bundle is one per process; Lazy builds it on first access to Value, and the
        /// constructor runs InitializeBundle before InitializeSuppressions.
        /// </summary>
        private static readonly TraceWriter trace = new(typeof(VideoSourceProviderBundle));
        private static readonly Lazy<VideoSourceProviderBundle> instance = new(() => new VideoSourceProviderBundle());

        private VideoSourceProviderBundle()
        {
            bundle = InitializeBundle();
            suppressions = InitializeSuppressions();
        }
        #endregion

        #region Suppression routines
        /// <summary>
        /// Тип для провайдера Kinect v1.x/v2.x
        /// </summary>
        private static Type? GetKinectSdkLegacyProviderType() => 
            GetKinectSdkLegacyProviderType("cymeRo.KinectSdkLegacy", "KinectSdkLegacyProvider");

        /// <summary>
        /// Возвращает тип провайдера Kinect v1.x/v2.x из сборки, названной так же, как указанное
        /// пространство имен
        /// </summary>
        /// <param name="namespace">Пространство имен</param>
        /// <param name="classname">Имя класса</param>
        /// <returns>Тип провайдера Kinect v1.x/v2.x</returns>
        private static Type? GetKinectSdkLegacyProviderType(string @namespace, string classname) =>
            Assembly.Load(@namespace).GetType($"{@namespace}.{classname}");
        private VideoSourceHandle GetVideoSource(Type? providerType, bool hasService)
        {
            return new VideoSourceHandle(providerType, GetServiceInactivationDependencies, hasService);
        }
        private VideoSourceHandle GetVideoSource<T>(bool hasService) where T: IVideoSourceProvider
        {
            return GetVideoSource(typeof(T), hasService);
        }

        private VideoSourceHandle[] InitializeBundle()
        {
            // Order matters: in InactivateConflicts, of a conflicting pair the entry with the
            // lower index stays active and the later one is released.
            VideoSourceHandle[] result = new VideoSourceHandle[10];

            result[0] = GetVideoSource<WebCamVideoSourceProvider>(true);
            result[1] = GetVideoSource<PsEyeVideoSourceProvider>(true);
            result[2] = GetVideoSource(GetKinectSdkLegacyProviderType(), true);
            result[3] = GetVideoSource<K4AVideoSourceProvider>(true);

            result[4] = GetVideoSource<RealSense2VideoSourceProvider>(false)
                .AddArgument(
                    EncryptedResourceLoader.GetString(382273343),
                    EncryptedResourceLoader.GetString(382273353)
                );
            // Astra comes before Xtion2, so when both are active, Xtion2 is released.
            result[5] = GetVideoSource<AstraVideoSourceProvider>(false)
                .AddArgument(
                    EncryptedResourceLoader.GetString(382273368),
                    EncryptedResourceLoader.GetString(382273380)
                )
                .Enable();
            result[6] = GetVideoSource<Xtion2VideoSourceProvider>(false)
                .AddArgument(
                    EncryptedResourceLoader.GetString(382273368),
                    EncryptedResourceLoader.GetString(382273164)
                )
                .Enable();
            result[7] = GetVideoSource<XtionVideoSourceProvider>(true)
                .AddArgument(
                    EncryptedResourceLoader.GetString(382273172),
                    EncryptedResourceLoader.GetString(382273187)
                    );
            result[8] = GetVideoSource<KinectVideoSourceProvider>(true);
            // Libfreenect2 comes after the legacy Kinect SDK provider, so when both are active it
            // is the one released.
            result[9] = GetVideoSource<Libfreenect2VideoSourceProvider>(false)
                .AddArgument(
                    EncryptedResourceLoader.GetString(382273206),
                    EncryptedResourceLoader.GetString(382273247)
                );

            return result;
        }

        /// <summary>
        /// Each pair is checked in both directions by GetServiceInactivationDependencies, so the
        /// order inside a pair does not decide which side wins.
        /// </summary>
        private static ValueTuple<Type, Type>[] InitializeSuppressions()
        {
            return new ValueTuple<Type, Type>[]
            {
                ValueTuple.Create(typeof(Xtion2VideoSourceProvider), typeof(AstraVideoSourceProvider)),
                ValueTuple.Create(GetKinectSdkLegacyProviderType()!, typeof(Libfreenect2VideoSourceProvider))
            };
        }
        /// <summary>
        /// Набор обнаружения видеоисточников
        /// </summary>
        public static VideoSourceProviderBundle GetInstance()
        {
            #region Ожидание освобождения ПО при закрытии приложения

            // Only before the first creation is the Exit handler attached, so DisposeAll is
            // subscribed once; without an IAppHost nothing disposes the bundle on exit. Invoked at
            // Send priority, as Invoke(Action) does, through the overload Mono's WindowsBase has too.
            if (!instance.IsValueCreated)
            {
                var host = ServiceLocator.GetService<IAppHost>();
                if (host != null)
                    host.GetDispatcher().Invoke(System.Windows.Threading.DispatcherPriority.Send, new Action(() => { host.GetApplication().Exit += DisposeAllOnExit; }));
            }

            #endregion Ожидание освобождения обнаружителей при закрытии приложения

            return instance.Value;
        }

        /// <summary>
        /// A method rather than a lambda: a static lambda's cached WPF-typed delegate would sit in the
        /// class that also holds the Lazy's factory, which then can't load where WPF is absent (Mono).
        /// </summary>
        private static void DisposeAllOnExit(object sender, ExitEventArgs e) => GetInstance().DisposeAll();
        #endregion

        #region Fields
        private readonly VideoSourceHandle[] bundle;
        /// <summary>
        /// Пары взаимно подавляющих друг друга видеоисточников. Если активен видеоисточник пары, стоящий
        /// в пачке раньше, парный ему видеоисточник неактивируется.
        /// </summary>
        private readonly ValueTuple<Type, Type>[] suppressions;
        #endregion

        #region Methods
        /// <summary>
        /// Коллекция исходных обнаружителей видеоисточников
        /// </summary>
        public IEnumerable<VideoSourceHandle> GetProviders() => bundle;

        /// <summary>
        /// Возвращает коллекцию обнаруженных видеоисточников
        /// </summary>
        /// <returns>Коллекция обнаруженных видеоисточников</returns>
        public IEnumerable<IVideoSource> GetActiveSources()
        {
            // Conflicts are resolved on every call, before enumeration, so a released later
            // provider contributes no sources.
            InactivateConflicts();

            List<IVideoSource> result = new();
            foreach (VideoSourceHandle descriptor in bundle)
            {
                if (descriptor?.IsActive != true)
                    continue;

                // A provider that throws while enumerating is logged and skipped, so the others
                // still return their sources.
                try
                {
                    result.AddRange(descriptor.EnumerateSources());
                }
                catch (Exception exception)
                {
                    trace.Warning(exception, EncryptedResourceLoader.GetString(382273260));
                }
            }
            return result;
        }

        /// <summary>
        /// Устраняет конфликты неактивацией конфликтующих "калек" драйверов и runtime
        /// </summary>
        private void InactivateConflicts()
        {
            // Starts at 1 because the first entry has no earlier entries to conflict with.
            for (int i = 1; i < bundle.Length; i++)
            {
                var i1Descriptor = bundle[i];
                var i1Dependencies = GetServiceInactivationDependencies(i1Descriptor);

                if (i1Descriptor?.IsActive != true)
                    continue;
                
                // Most providers are in no suppression pair; they are skipped without the inner
                // scan.
                if (!i1Dependencies.Any())
                    continue;

                // Only earlier entries are checked, giving priority to bundle order; one active
                // conflicting predecessor is enough to release this entry.
                for (int j = 0; j < i; j++)
                {
                    var j1Descriptor = bundle[j];
                    if (j1Descriptor?.IsActive != true || !i1Dependencies.Contains(j1Descriptor))
                        continue;
                    i1Descriptor.ReleaseEnumerator();
                    break;    
                }
            }
        }

        /// <summary>
        /// Возвращает коллекцию видеоисточников, активация которых подавляет активацию
        /// указанного видеоисточника.
        /// </summary>
        /// <param name="descriptor">Обнаружитель, зависимости неактивации которого требуется получить.</param>
        private IEnumerable<VideoSourceHandle> GetServiceInactivationDependencies(VideoSourceHandle descriptor)
        {
            // Returns the entries whose type is paired with the descriptor's type in either
            // direction of a suppression pair.
            return bundle.Where(
                candidate => suppressions.Any(
                    suppression => 
                        (suppression.Item1 == descriptor.GetSourceType() 
                        && suppression.Item2 == candidate.GetSourceType())
                        || (suppression.Item2 == descriptor.GetSourceType()
                        && suppression.Item1 == candidate.GetSourceType())
                )
            );
        }

        /// <summary>
        /// Освобождает ресурсы пачки видеоисточников
        /// </summary>
        public void DisposeAll()
        {
            // Disposed in reverse bundle order, from the last entry to the first.
            for (int i = bundle.Length - 1; i >= 0; i--)
            bundle[i].Dispose();
        }
        #endregion
    }
}
