using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using cymeRo.Base.GyroSource;
using zensaNix.VideoPanel;


/// <summary>
/// Управляет несколькими датчиками гироскопов из пользовательского интерфейса.
/// </summary>
internal sealed class GyroSourceManager : IDisposable
{
	private EventHandler<CancelEventArgs> toggleStartStop;
	private bool disposed;
	private TrackedSource[] indexStorage;
	private int trackingFrameRate;
	private readonly Timer trackingTimer;
	private readonly object indexStorageSyncRoot = new object();

	/// <summary>
	/// Выполняет инициализацию нового экземпляра класса с управляемыми источниками
	/// данных, представленными в виде <see cref="IGyroSource"/>.
	/// </summary>
	/// <param name="source">Источники данных.</param>
	public GyroSourceManager(IEnumerable<IGyroSource> source)
	{
		// Each source gets its own screen and channel here, before numbering, so InitIndexes can
		// rename every screen.
		indexStorage = source.Select(gyroSource => new TrackedSource(gyroSource)).ToArray();

		InitIndexes();
		Array.ForEach(indexStorage, SubscribeToToggleStartStop);

		var trackedState = indexStorage
			.Where(state => state.GetSource().Status == GyroSourceStatus.Ready);

		// Only sources already reporting Ready are started; they start in parallel, so their
		// start order is not fixed.
		Parallel.ForEach(trackedState, state => { state.GetSource().StartTracking(); });

		// The timer is created without a due time and stays idle until RestartTimer sets the
		// interval from the rate.
		trackingTimer = new Timer(UpdatePositions);

		RestartTimer();
	}

	/// <summary>
	/// Освобождает ресурсы, использованные классом <see cref="GyroSourceManager"/>.
	/// </summary>
	public void Dispose()
	{
		if (disposed) return;

		// The lock stops SetSampleRate from restarting a disposed timer. Setting the flag last
		// means a repeated Dispose after a failed stop runs again.
		lock (indexStorageSyncRoot)
		{
			// The timer is disposed before tracking stops, but a callback already running may
			// still read the sources.
			trackingTimer.Dispose();

			Parallel.ForEach(indexStorage, state => { state.GetSource().StopTracking(); });
			Array.ForEach(indexStorage, UnsubscribeFromToggleStartStop);

			disposed = true;
		}
	}

	/// <summary>
	/// Регистрирует делегат обработчика события, которое может возникать при нажатии
	/// аппаратной кнопки на одном из подключенных датчиков.
	/// </summary>
	/// <param name="handler">Регистрируемый делегат.</param>
	public void AddStartStopHandler(EventHandler<CancelEventArgs> handler)
	{
		// Lock-free add: the loop retries until no other thread replaced the delegate between the
		// read and the swap.
		var vs = toggleStartStop;
		EventHandler<CancelEventArgs> currentValue;

		do
		{
			currentValue = vs;
			var eh = (EventHandler<CancelEventArgs>) Delegate.Combine(currentValue, handler);
			vs = Interlocked.CompareExchange(ref this.toggleStartStop, eh, currentValue);
		}
		while (!ReferenceEquals(vs, currentValue));
	}

	/// <summary>
	/// Удаляет регистрацию делегата обработчика события, которое может возникать при
	/// нажатии аппаратной кнопки на одном из подключенных датчиков.
	/// </summary>
	/// <param name="handler">Удаляемый делегат.</param>
	public void RemoveStartStopHandler(EventHandler<CancelEventArgs> handler)
	{
		// Same retry loop as the add; removing a handler that was never added leaves the delegate
		// unchanged.
		var vs = toggleStartStop;
		EventHandler<CancelEventArgs> currentValue;

		do
		{
			currentValue = vs;
			var eh = (EventHandler<CancelEventArgs>) Delegate.Remove(currentValue, handler);
			vs = Interlocked.CompareExchange(ref toggleStartStop, eh, currentValue);
		}
		while (!ReferenceEquals(vs, currentValue));
	}

	/// <summary>
	/// Удаляет указанный источник данных из списка обрабатываемых источников.
	/// </summary>
	/// <param name="gyroSource">Источник данных для удаления.</param>
	public void RemoveSource(IGyroSource gyroSource)
	{
		// A new array replaces the old one instead of editing it, so a timer callback already
		// iterating keeps a consistent array.
		var newStorage = indexStorage.ToList();
		if (newStorage.RemoveAll(gms => ReferenceEquals(gms.GetSource(), gyroSource)) > 0)
		{
			indexStorage = newStorage.ToArray();
			InitIndexes();

			// Tracking stops only if the source was in the list; its button event stays
			// subscribed.
			gyroSource.StopTracking();
		}
	}

	/// <summary>
	/// Изменяет порядок источников данных согласно указанной последовательности ключей.
	/// </summary>
	/// <param name="newOrder">Числа, определяющие порядок источников данных.</param>
	public void Reorder(IEnumerable<int> newOrder)
	{
		// Keys sort the sources in step: the source at position i moves with key i. The key count
		// must equal the source count, otherwise Array.Sort throws.
		Array.Sort(newOrder.ToArray(), indexStorage);
		InitIndexes();
	}

	/// <summary> Возвращает последовательность источников данных. </summary>
	public IEnumerable<IGyroSource> GetSources() => indexStorage.Select(state => state.GetSource());

	/// <summary> Возвращает последовательность экранов, отображаемых в панели показаний. </summary>
	public IEnumerable<VideoPanelScreen> GetScreens() => indexStorage.Select(state => state.Screen);

	/// <summary>
	/// Возвращает гироскоп, экран с показаниями которого соответствует <paramref name="screen"/>.
	/// Если таковой источник не найден, возвращается значение <see langword="null"/>.
	/// </summary>
	/// <param name="screen">Экран с показаниями.</param>
	public IGyroSource FindSourceForScreen(VideoPanelScreen screen)
	{
		// SingleOrDefault throws if two sources share one screen; it returns null when none does.
		var gms = indexStorage.Where(state => state.Screen == screen).SingleOrDefault();
		return gms?.GetSource();
	}

	/// <summary>
	/// Возвращает частоту обновления показаний в кадрах в секунду.
	/// </summary>
	public int GetSampleRate()
	{
		lock (indexStorageSyncRoot)
		{
			return trackingFrameRate;
		}
	}

	/// <summary>
	/// Задает частоту обновления показаний в кадрах в секунду.
	/// </summary>
	/// <param name="number">Частота обновления; значение не больше нуля останавливает обновление.</param>
	public void SetSampleRate(int number)
	{
		lock (indexStorageSyncRoot)
		{
			if (disposed) throw new ObjectDisposedException(nameof(GyroSourceManager));

			trackingFrameRate = number;
			RestartTimer();
		}
	}

	/// <summary> Назначает источникам данных порядковые номера. </summary>
	private void InitIndexes()
	{
		for (int index = 0; index < indexStorage.Length; index++)
		{
			indexStorage[index].AssignIndex(index);
		}
	}

	/// <summary> Перезапускает таймер с интервалом, соответствующим частоте обновления. </summary>
	private void RestartTimer()
	{
		// Interval is rounded up to whole milliseconds: 30 fps gives ceil(33.3) = 34 ms, 3 fps
		// gives 334 ms. Zero or negative rates give -1, which stops the timer.
		int interval = trackingFrameRate > 0 ? (int) Math.Ceiling(1000.0 / trackingFrameRate) : -1;
		trackingTimer.Change(interval, interval);
	}

	/// <summary> Обновляет отображаемое положение всех источников данных. </summary>
	private void UpdatePositions(object state) { Array.ForEach(indexStorage, pos => { pos.ApplyRotation(); }); }

	/// <summary> Передает подписчикам нажатие аппаратной кнопки на датчике. </summary>
	private void OnToggleStartStop(object sender, CancelEventArgs e) { toggleStartStop?.Invoke(sender, e); }

	/// <summary>
	/// Подписывает объект текущего класса на событие. Событие возникает при нажатии на
	/// аппаратную кнопку на устройстве трекинга <paramref name="state"/>.
	/// </summary>
	/// <param name="state">Источник данных и его экран.</param>
	private void SubscribeToToggleStartStop(TrackedSource state) { state.GetSource().ToggleStartStop += OnToggleStartStop; }

	/// <summary>
	/// Удаляет подписку на нажатие аппаратной кнопки на устройстве трекинга.
	/// </summary>
	/// <param name="state">Источник данных и его экран.</param>
	private void UnsubscribeFromToggleStartStop(TrackedSource state) { state.GetSource().ToggleStartStop -= OnToggleStartStop; }

	/// <summary>
	/// Представляет источник данных гироскопа и экран отображения его положения.
	/// </summary>
	private sealed class TrackedSource
	{
		private readonly IGyroSource gyroSource;
		private readonly VideoPanelScreen screen;
		private readonly GyroVideoChannel channel;
		private int index;

		/// <summary>
		/// Создает новый экземпляр класса с источником данных о трекинге в качестве параметра.
		/// </summary>
		/// <param name="source">Источник данных о трекинге.</param>
		public TrackedSource(IGyroSource source)
		{
			gyroSource = source;
			CreateScreen(source, out screen, out channel);
		}

		/// <summary> Возвращает источник данных о трекинге. </summary>
		public IGyroSource GetSource() => gyroSource;

		/// <summary> Возвращает экран с показаниями гироскопа. </summary>
		public VideoPanelScreen Screen => screen;

		/// <summary>
		/// Возвращает порядковый номер гироскопа в списке обрабатываемых гироскопов.
		/// </summary>
		public int GetIndex() => index;

		/// <summary>
		/// Задает порядковый номер гироскопа и обновляет по нему имя экрана.
		/// </summary>
		/// <param name="value">Порядковый номер.</param>
		public void AssignIndex(int value)
		{
			index = value;
			// A negative index leaves just the model name; otherwise numbering is one-based, so
			// index 0 shows as 1.
			screen.Name = index < 0
				? gyroSource.ModelName
				: string.Format(EncryptedResourceLoader.GetString(382326949), gyroSource.ModelName, index + 1);
		}

		/// <summary>
		/// Выводит на экран текущий поворот гироскопа.
		/// </summary>
		public void ApplyRotation() { channel.SetOrientation(gyroSource.CurrentRotation); }

		/// <summary>
		/// Создает экран и канал отображения для источника данных.
		/// </summary>
		/// <param name="source">Источник данных о трекинге.</param>
		/// <param name="screen">Экран с показаниями гироскопа.</param>
		/// <param name="channel">Канал, отображающий положение гироскопа.</param>
		private static void CreateScreen(IGyroSource source, out VideoPanelScreen screen, out GyroVideoChannel channel)
		{
			// All channels share one model from GetSharedModel; each has its own orientation.
			var videoChannel = new GyroVideoChannel(GyroVideoChannel.GetSharedModel());
			videoChannel.Name = EncryptedResourceLoader.GetString(382285353);
			channel = videoChannel;

			// The screen starts with the plain model name and is renamed with its number when the
			// manager assigns indexes.
			screen = new VideoPanelScreen { Name = source.ModelName, PrimaryChannel = videoChannel, };
		}
	}
}
