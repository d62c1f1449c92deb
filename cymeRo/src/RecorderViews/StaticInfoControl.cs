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
	public sealed class StaticInfoControl : UserControl, IComponentConnector
	{
		private bool _contentLoaded;

		public StaticInfoControl()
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
			Uri uriRes = new Uri(global::ResourceKeys.axl(-721562641), UriKind.Relative);
			Application.LoadComponent(this, uriRes);
		}

		[DebuggerNonUserCode]
		[GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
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
			this._contentLoaded = true;
		}
	}
}
