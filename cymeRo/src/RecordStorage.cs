using System.Collections.ObjectModel;
using System.Linq;
using cytaRia;
using cymeRo.Records.ViewModel;

internal static class RecordStorage
{
	private static string registryValueName = EncryptedResourceLoader.GetString(382324795);

	public static void SaveRecords(ObservableCollection<RecordViewModel> records)
	{
		string[] fileNames = records.Select(record => record.FileName).ToArray();
		RegistryHelper.StoreXmlSerializableValueForCurrentUser(registryValueName, fileNames);
	}

	public static ObservableCollection<RecordViewModel> LoadRecords()
	{
		ObservableCollection<RecordViewModel> records = null;
		string[] fileNames = RegistryHelper.RestoreXmlSerializableValue<string[]>(registryValueName, null);
		if (fileNames != null)
		{
			records = new ObservableCollection<RecordViewModel>(fileNames.Select(fileName => new RecordViewModel(fileName, false)));
		}
		if (records == null)
		{
			records = new ObservableCollection<RecordViewModel>();
		}
		return records;
	}
}
