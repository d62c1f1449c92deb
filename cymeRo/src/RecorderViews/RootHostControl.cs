using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace RecorderViews
{
	public sealed class RootHostControl : UserControl, IComponentConnector
	{
		internal RootHostControl RootControl;

		private bool _contentLoaded;

		public RootHostControl()
		{
			InitializeComponent();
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
			Uri uriRes = new Uri(global::ResourceKeys.axl(-721553689), UriKind.Relative);
			Application.LoadComponent(this, uriRes);
		}

		[GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
		[DebuggerNonUserCode]
		[EditorBrowsable(EditorBrowsableState.Never)]
		void IComponentConnector.Connect(int A_1, object A_2)
		{
			int num = A_1;
			if (num == 1)
			{
				this.RootControl = (RootHostControl)A_2;
				return;
			}
			this._contentLoaded = true;
		}
	}
}
