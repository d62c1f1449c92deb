using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;

using zensaNix;


/// <summary>
/// Представляет список источников видео, из которых может быть выбран один.
/// </summary>
internal sealed class ItemSelectionViewModel : ViewModelBase
{
	private VideoSourceViewModel selection;
	private EventHandler collectionChanged;
	private readonly List<VideoSourceViewModel> items = new List<VideoSourceViewModel>();

	/// <summary>
	/// Возвращает коллекцию источников.
	/// </summary>
	public IReadOnlyList<VideoSourceViewModel> Items => items;

	/// <summary>
	/// Определяет, находится ли в коллекции несколько источников, или только один.
	/// </summary>
	public bool HasMultipleItems => Items.Count > 1;

	/// <summary>
	/// Возвращает выбранный источник.
	/// </summary>
	public VideoSourceViewModel Selection { get => selection; private set => SetPropertyValue(value, ref selection, nameof(Selection), nameof(HasSelection)); }

	/// <summary>
	/// Определяет, выбран ли источник <see cref="Selection"/>.
	/// </summary>
	public bool HasSelection => Selection != null;

	/// <summary>
	/// Регистрирует обработчик изменения коллекции.
	/// </summary>
	/// <param name="handler">Регистрируемый делегат.</param>
	public void AddChangedHandler(EventHandler handler)
	{
		// Lock-free add: the loop retries until no other thread replaced the delegate between the
		// read and the swap.
		var vs = collectionChanged;
		EventHandler currentValue;

		do
		{
			currentValue = vs;
			var eh = (EventHandler) Delegate.Combine(currentValue, handler);
			vs = Interlocked.CompareExchange(ref collectionChanged, eh, currentValue);
		}
		while (!ReferenceEquals(vs, currentValue));
	}

	/// <summary>
	/// Удаляет регистрацию обработчика изменения коллекции.
	/// </summary>
	/// <param name="handler">Удаляемый делегат.</param>
	public void RemoveChangedHandler(EventHandler handler)
	{
		var vs = collectionChanged;
		EventHandler currentValue;

		do
		{
			currentValue = vs;
			var eh = (EventHandler) Delegate.Remove(currentValue, handler);
			vs = Interlocked.CompareExchange(ref collectionChanged, eh, currentValue);
		}
		while (!ReferenceEquals(vs, currentValue));
	}

	/// <summary>
	/// Очищает коллекцию источников.
	/// </summary>
	public void Clear()
	{
		// An empty list raises no change event, so repeated clears notify only once.
		if (items.Count > 0)
		{
			// Selection is cleared before the items go, so HasSelection turns false while the list
			// still holds the old items.
			Selection = null;
			items.Clear();
			OnCollectionChanged();
		}
	}

	/// <summary>
	/// Добавляет источник <paramref name="item"/> в конец коллекции.
	/// </summary>
	/// <param name="item">Добавляемый источник.</param>
	public void Add(VideoSourceViewModel item) { Insert(items.Count, item); }

	/// <summary>
	/// Добавляет источник <paramref name="item"/> в позицию <paramref name="index"/>.
	/// </summary>
	/// <param name="index">Позиция вставляемого источника.</param>
	/// <param name="item">Добавляемый источник.</param>
	public void Insert(int index, VideoSourceViewModel item)
	{
		// Removing first keeps a re-inserted item from being subscribed twice and handling each
		// change twice.
		item.PropertyChanged -= HandleItemPropertyChanged;
		item.PropertyChanged += HandleItemPropertyChanged;

		items.Insert(index, item);
		OnCollectionChanged();
	}

	/// <summary>
	/// Перемещает источник <paramref name="item"/> в позицию, указанную в параметре
	/// <paramref name="index"/>.
	/// </summary>
	/// <param name="index">Новая позиция источника в списке.</param>
	/// <param name="item">Перемещаемый источник.</param>
	public void MoveItem(int index, VideoSourceViewModel item)
	{
		// An item not in the list gives -1, and RemoveAt(-1) throws. The index is applied after
		// removal, so moving to the end uses Count - 1.
		int oldPosition = IndexOf(item);
		if (index != oldPosition)
		{
			items.RemoveAt(oldPosition);
			items.Insert(index, item);
			OnCollectionChanged();
		}
	}

	/// <summary>
	/// Удаляет источник <paramref name="item"/> из коллекции.
	/// </summary>
	/// <param name="item">Удаляемый источник.</param>
	public void Remove(VideoSourceViewModel item)
	{
		if (items.Remove(item))
		{
			// Selection is dropped only if it was this item; the item's own IsSelected flag stays
			// as it was.
			if (ReferenceEquals(Selection, item)) Selection = null;
			item.PropertyChanged -= HandleItemPropertyChanged;
			OnCollectionChanged();
		}
	}

	/// <summary>
	/// Определяет индекс источника <paramref name="item"/> в коллекции.
	/// </summary>
	/// <param name="item">Источник.</param>
	public int IndexOf(VideoSourceViewModel item) { return items.IndexOf(item); }

	/// <summary>
	/// Уведомляет подписчиков об изменении коллекции.
	/// </summary>
	private void OnCollectionChanged()
	{
		collectionChanged?.Invoke(this, EventArgs.Empty);
		// Count-based properties such as HasMultipleItems are refreshed through this notification.
		OnPropertyChanged(EncryptedResourceLoader.GetString(382312353));
	}

	/// <summary>
	/// Обрабатывает событие изменения значения свойства одного из источников.
	/// </summary>
	/// <param name="sender">Источник.</param>
	/// <param name="args">Аргументы, сопровождающие событие.</param>
	private void HandleItemPropertyChanged(object sender, PropertyChangedEventArgs args)
	{
		var item = (VideoSourceViewModel) sender;

		if (args.PropertyName == EncryptedResourceLoader.GetString(382312394))
		{
			// Clearing the other items' flags re-enters this handler for each of them. Only a
			// newly selected item clears the others, so at most one stays selected and
			// SingleOrDefault does not throw.
			if (item.IsSelected) EnsureSelectionIsUnique(item);

			Selection = items.SingleOrDefault(state => state.IsSelected);
		}
	}

	/// <summary>
	/// Снимает выбор со всех источников, кроме <paramref name="selectedItem"/>.
	/// </summary>
	/// <param name="selectedItem">Выбранный источник.</param>
	private void EnsureSelectionIsUnique(VideoSourceViewModel selectedItem)
	{
		foreach (VideoSourceViewModel item in items)
		{
			if (ReferenceEquals(item, selectedItem)) continue;

			item.IsSelected = false;
		}
	}
}
