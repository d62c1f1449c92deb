using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Threading;
using cytaRia;

namespace RecorderViews
{
	public sealed class ServiceInfoWindow : Window, IComponentConnector
	{
		private bool _contentLoaded;

		public string ServiceName
		{
			get
			{
				return ServiceLocator.GetRequiredService<IStatusProvider>().__n9af7a1ce15d4a973acd38293().ToString();
			}
		}

		public ServiceInfoWindow()
		{
			InitializeComponent();
			base.Deactivated += this.HandleDeactivated;
		}

		protected override void OnKeyDown(KeyEventArgs A_0)
		{
			base.OnKeyDown(A_0);
			Key key = A_0.Key;
			if (key != Key.Return)
			{
				switch (key)
				{
				case Key.Escape:
				case Key.Space:
					break;
				default:
					return;
				}
			}
			A_0.Handled = true;
			Close();
		}

		protected override void OnClosing(CancelEventArgs A_0)
		{
			base.OnClosing(A_0);
			if (!A_0.Cancel)
			{
				this.Deactivated -= this.HandleDeactivated;
			}
		}

		private void HandleDeactivated(object A_0, EventArgs A_1)
		{
			DispatcherOperation dispatcherOperation = this.Dispatcher.BeginInvoke(new Action(this.CloseIfVisible), new object[0]);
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
			Uri uriRes = new Uri(global::ResourceKeys.axl(-721563473), UriKind.Relative);
			Application.LoadComponent(this, uriRes);
		}

		[DebuggerNonUserCode]
		[EditorBrowsable(EditorBrowsableState.Never)]
		[GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
		void IComponentConnector.Connect(int A_1, object A_2)
		{
			this._contentLoaded = true;
		}

		private void CloseIfVisible()
		{
			if (base.IsVisible)
			{
				this.Close();
			}
		}
	}
}
