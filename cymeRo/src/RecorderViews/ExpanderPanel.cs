using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace RecorderViews
{
	public sealed class ExpanderPanel : UserControl, IComponentConnector
	{
		private Expander expander;

		private bool _contentLoaded;

		public ExpanderPanel()
		{
			InitializeComponent();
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
			Uri uriRes = new Uri(global::ResourceKeys.axl(-721553809), UriKind.Relative);
			Application.LoadComponent(this, uriRes);
		}

		[GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
		[EditorBrowsable(EditorBrowsableState.Never)]
		[DebuggerNonUserCode]
		void IComponentConnector.Connect(int A_1, object A_2)
		{
			int num = A_1;
			if (num == 1)
			{
				this.expander = (Expander)A_2;
				return;
			}
			this._contentLoaded = true;
		}
	}
}
