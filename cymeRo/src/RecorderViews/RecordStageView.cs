using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Threading;
using cymeRo.Recorder.ViewModel;

namespace RecorderViews
{
	public sealed class RecordStageView : UserControl, IComponentConnector
	{
		private dje_q4ATEFCWCGNKWCCEVZEFQXX96MB9R42B9TJGJX52B92BB9D5A27MNCEZ5TMUME36UVGTUL5A35SJ5Q_ejd performanceIssuesText;

		private bool _contentLoaded;

		public RecordStageView()
		{
			InitializeComponent();
			this.DataContextChanged += new DependencyPropertyChangedEventHandler(this.OnDataContextChanged);
		}

		private void OnDataContextChanged(object A_0, DependencyPropertyChangedEventArgs A_1)
		{
			RecordStageViewModel recordStageViewModel;
			RecordStageViewModel recordStageViewModel2;
			var t = A_1.OldValue as RecordStageViewModel;
			recordStageViewModel = t;
			if (recordStageViewModel != null)
			{
				recordStageViewModel.ShowRecordingResults -= new EventHandler<RecordingResultsEventArgs>(this.OnShowRecordingResults);
				recordStageViewModel.DistributedRecording.PerformSlaveSelection -= new EventHandler<RecordingResultsEventArgs>(this.OnPerformSlaveSelection);
				recordStageViewModel.PropertyChanged -= new PropertyChangedEventHandler(this.OnViewModelPropertyChanged);
			}
			var t2 = A_1.NewValue as RecordStageViewModel;
			recordStageViewModel2 = t2;
			if (recordStageViewModel2 != null)
			{
				recordStageViewModel2.ShowRecordingResults += new EventHandler<RecordingResultsEventArgs>(this.OnShowRecordingResults);
				recordStageViewModel2.DistributedRecording.PerformSlaveSelection += new EventHandler<RecordingResultsEventArgs>(this.OnPerformSlaveSelection);
				recordStageViewModel2.PropertyChanged += new PropertyChangedEventHandler(this.OnViewModelPropertyChanged);
			}
		}

		private void OnShowRecordingResults(object A_0, RecordingResultsEventArgs A_1)
		{
			Dispatcher dispatcher = this.Dispatcher;
			Action action = delegate
			{
				Window window;
				if (A_1.fkp() is DistributedRecordingResultsViewModel)
				{
					window = new DistributedResultsWindow();
				}
				else
				{
					window = new HandlerHostWindow();
				}
				window.Owner = Window.GetWindow(this);
				window.DataContext = A_1.fkp();
				window.ShowDialog();
			};
			dispatcher.BeginInvoke(action, new object[0]);
		}

		private void OnPerformSlaveSelection(object A_0, RecordingResultsEventArgs A_1)
		{
			this.Dispatcher.Invoke(delegate
			{
				SlaveSelectionWindow window = new SlaveSelectionWindow
				{
					Owner = Window.GetWindow(this),
					DataContext = A_1.fkp()
				};
				window.ShowDialog();
			});
		}

		private void OnViewModelPropertyChanged(object A_0, PropertyChangedEventArgs A_1)
		{
			string propertyName;
			propertyName = A_1.PropertyName;
			if (propertyName != null && propertyName == global::ResourceKeys.axl(-721555152))
			{
				this.UpdatePerformanceIssues();
			}
		}

		private void UpdatePerformanceIssues()
		{
			Span span = Enumerable.ElementAt<Span>(Enumerable.OfType<Span>(this.performanceIssuesText.dje_qPGEW6MEEFC7UK2QECYHRZV73T2_ejd), 1);
			span.Inlines.Clear();
			RecordStageViewModel recordStageViewModel;
			var t = this.DataContext as RecordStageViewModel;
			recordStageViewModel = t;
			if (recordStageViewModel != null)
			{
				span.Inlines.Add(new LineBreak());
				foreach (string current in recordStageViewModel.PerformanceIssues)
				{
					span.Inlines.Add(new Run(global::ResourceKeys.axl(-721555176) + current));
					span.Inlines.Add(new LineBreak());
				}
			}
		}

		private void OnHyperlinkClick(object A_0, RoutedEventArgs A_1)
		{
			Window window = Window.GetWindow(this);
			HostWindow hostWindow = (HostWindow)window;
			hostWindow.gfz(ResourceKeys.StringKey2);
		}

		[GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
		[DebuggerNonUserCode]
		public void InitializeComponent()
		{
			if (this._contentLoaded)
			{
				return;
			}
			this._contentLoaded = true;
			Uri uriRes = new Uri(global::ResourceKeys.axl(-721555177), UriKind.Relative);
			Application.LoadComponent(this, uriRes);
		}

		[GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
		[DebuggerNonUserCode]
		internal Delegate CreateEventDelegate(Type A_0, string A_1)
		{
			Type type = A_0;
			string handlerName = A_1;
			
			Delegate result = Delegate.CreateDelegate(type, this, handlerName);
			
			return result;
		}

		[GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
		[DebuggerNonUserCode]
		[EditorBrowsable(EditorBrowsableState.Never)]
		void IComponentConnector.Connect(int A_1, object A_2)
		{
			int num = A_1;
			switch (num)
			{
			case 1:
				((Hyperlink)A_2).Click += new RoutedEventHandler(this.OnHyperlinkClick);
				return;
			case 2:
				this.performanceIssuesText = (dje_q4ATEFCWCGNKWCCEVZEFQXX96MB9R42B9TJGJX52B92BB9D5A27MNCEZ5TMUME36UVGTUL5A35SJ5Q_ejd)A_2;
				return;
			}
			this._contentLoaded = true;
		}
	}
}
