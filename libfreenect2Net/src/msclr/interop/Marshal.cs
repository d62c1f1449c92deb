using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;

namespace msclr.interop
{/// <summary>
 /// Holds all C# resources and C# temporary objects allocated for a CLR/Native marsheling interoperation
 /// </summary>
 /// <remarks>See also <see cref="T:msclr.interop.marshal_context"/></remarks>
	internal class marshal_context : IDisposable
	{
		internal readonly LinkedList<object> _clean_up_list = new LinkedList<object>();

		private void DisposeAllObjects()
		{
			// Every IDisposable in the list is disposed; other objects are skipped.
			foreach (object item in this._clean_up_list)
			{
				IDisposable disposable = item as IDisposable;
				if (disposable != null)
				{
					disposable.Dispose();
				}
			}
		}

		/// <summary>
		/// Do not call directly.  Called when the context goes out of scope, disposing the collection
		/// of CLR objects allocated
		/// </summary>
		protected virtual void Dispose([MarshalAs(UnmanagedType.U1)]bool disposing)
		{
			// Cleanup runs only on explicit disposal, since the class has no finalizer.
			if (disposing)
			{
				this.DisposeAllObjects();
			}
		}

		/// <summary>
		/// Disposes the content of the context
		/// </summary>
		public void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}
	}

	/// <summary>
	/// Used for functions that do not require inheritance from <see cref="T:msclr.interop.marshal_context"/> or
	/// need a <see cref="T:msclr.interop.marshal_context"/> as a parameter.
	/// </summary>
	internal class context_node_base
	{
		/// <summary>
		/// Do not define <see cref="F:msclr.interop.context_node_base._Needs_Context"/> as a static member of any class
		/// inherited from msclr::interop::context_node_base. This variable is defined to balance the
		/// members between support_context and context_node_base.
		/// </summary>
		public static bool _Needs_Context = true;
	}
}
