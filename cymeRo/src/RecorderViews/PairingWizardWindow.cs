using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using cymeRo.Recorder.ViewModel;

namespace RecorderViews
{
	public sealed class PairingWizardWindow : Window, IComponentConnector
	{
		private bool _contentLoaded;

		public PairingWizardWindow()
		{
			InitializeComponent();
		}

		private cymeRo.Recorder.ViewModel.PairingWizardViewModel GetViewModel()
		{
			cymeRo.Recorder.ViewModel.PairingWizardViewModel result = base.DataContext as cymeRo.Recorder.ViewModel.PairingWizardViewModel;
			
			return result;
		}

		private void OnWindowLoaded(object A_0, RoutedEventArgs A_1)
		{
			cymeRo.Recorder.ViewModel.PairingWizardViewModel pairingWizardViewModel = GetViewModel();
			if (pairingWizardViewModel != null)
			{
				pairingWizardViewModel.Run();
			}
		}

		private void OnViewModelCancel(object A_0, EventArgs A_1)
		{
			Close();
		}

		protected override void OnClosed(EventArgs A_0)
		{
			cymeRo.Recorder.ViewModel.PairingWizardViewModel pairingWizardViewModel = GetViewModel();
			if (pairingWizardViewModel != null)
			{
				pairingWizardViewModel.CancelCommand.Execute(null);
			}
			base.OnClosed(A_0);
		}

		[DebuggerNonUserCode]
		[GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
		public void InitializeComponent()
		{
			if (this._contentLoaded)
			{
				return;
			}
			this._contentLoaded = true;
			Uri uriRes = new Uri(global::ResourceKeys.axl(-721555214), UriKind.Relative);
			Application.LoadComponent(this, uriRes);
		}

		[GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
		[DebuggerNonUserCode]
		[EditorBrowsable(EditorBrowsableState.Never)]
		void IComponentConnector.Connect(int A_1, object A_2)
		{
			int num = A_1;
			if (num != 1)
			{
				this._contentLoaded = true;
				return;
			}
			var t = (PairingWizardWindow)A_2;
			t.Loaded += new RoutedEventHandler(this.OnWindowLoaded);
			t.DataContextChanged += delegate(object s, DependencyPropertyChangedEventArgs e)
			{
				PairingWizardViewModel viewModel;
				PairingWizardViewModel viewModel2;
				var r = e.OldValue as PairingWizardViewModel;
				viewModel = r;
				if (viewModel != null)
				{
					viewModel.Cancel -= new EventHandler<EventArgs>(this.OnViewModelCancel);
				}
				var r2 = e.NewValue as PairingWizardViewModel;
				viewModel2 = r2;
				if (viewModel2 != null)
				{
					viewModel2.Cancel += new EventHandler<EventArgs>(this.OnViewModelCancel);
				}
			};
		}
	}
}
