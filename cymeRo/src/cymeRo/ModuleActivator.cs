/*
 * Keeps a stack of modules whose top entry is the active one. Setting a module that is not on the
 * stack suspends the current top, activates the new one and pushes it. Setting one already on the
 * stack deactivates the modules above it one by one. Changes through the property or through
 * UnwindAll raise the can-change handlers.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Windows;
using cytaRia;

namespace cymeRo
{
	internal sealed class ModuleActivator
	{
		private readonly ReadOnlyCollection<IModule> _moduleCollection;
		/// <summary>
		/// Peek is the active module; lower entries are suspended modules waiting to be resumed.
		/// </summary>
		private readonly Stack<IModule> _moduleStack = new Stack<IModule>();
		private EventHandler _canChangeEvent;

		public ModuleActivator(params IModule[] modules)
		{
			_moduleCollection = modules.ToList().AsReadOnly();
		}

		public ReadOnlyCollection<IModule> Modules => _moduleCollection;

		public IModule ActiveModule
		{
			get => _moduleStack.Count > 0 ? _moduleStack.Peek() : null;
			set
			{
				if (!ReferenceEquals(value, ActiveModule))
				{
					if(value == null)
					{
						UnwindAll();
					}
					else
					{
						RewindUnwind(value);
					}
					// This fires even when a module refused to deactivate and the unwind stopped
					// partway.
					DelegateHelper.RaiseEvent(this, _canChangeEvent);
				}
			}
		}

		public int GetNumLevels() => _moduleStack.Count;
		
		public void UnwindAll(bool includingActive)
		{
			// Removes at most one level. With includingActive false the bottom module is never
			// removed, so a stack of one stays as it is.
			if ((_moduleStack.Count>1 || ( _moduleStack.Count>0 && includingActive)) && UnwindCurrent())
			{
				if (_moduleStack.Count > 0)
				{
					_moduleStack.Peek()?.Resume();
				}
				DelegateHelper.RaiseEvent(this, _canChangeEvent);
			}
		}
		
		[SuppressMessage("Microsoft.Design", "CA1030:UseEventsWhereAppropriate")]
		public void AddCanChangeHandler(EventHandler h)
		{
			EventHandler defEventHandler = _canChangeEvent;
			// Lock-free add: if another thread replaced the field between the read and
			// CompareExchange, the returned value differs and the combine is retried on it.
			while (true)
			{
				EventHandler d = defEventHandler;
				EventHandler c = (EventHandler) Delegate.Combine(d, h);
				defEventHandler = Interlocked.CompareExchange(ref _canChangeEvent, c, d);
				if (ReferenceEquals(defEventHandler, d))
				{
					break;
				}
			}
		}

		[SuppressMessage("Microsoft.Design", "CA1030:UseEventsWhereAppropriate") ]
		public void RemoveCanChangeHandler(EventHandler h)
		{
			var defCanChangeEvent = _canChangeEvent;
			while (true)
			{
				var d = defCanChangeEvent;
				var c = (EventHandler)Delegate.Remove(d, h);
				defCanChangeEvent = Interlocked.CompareExchange(ref _canChangeEvent, c, d);
				if (ReferenceEquals(defCanChangeEvent, d))
				{
					break;
				}
			}
		}

		private void UnwindAll()
		{
			while (_moduleStack.Count > 0 && UnwindCurrent())
			{
			}
		}

		private void RewindUnwind(IModule @module)
		{
			if (_moduleStack.Contains(@module))
			{
				while (!ReferenceEquals(_moduleStack.Peek(), module))
				{
					// A module that refuses TryDeactivate stops the walk, stays on top, and the
					// target is not resumed.
					if (!UnwindCurrent())
					{
						return;
					}
				}
				@module.Resume();
			}
			else
			{
				var oldModule = ActiveModule;
				oldModule?.Suspend();
				@module.Activate();
				_moduleStack.Push(@module);
			}
		}

		private bool UnwindCurrent() 
		{
			if (_moduleStack.Peek() != null)
			{
				if (_moduleStack.Peek().TryDeactivate())
				{
					_moduleStack.Pop();
				}
				else
				{
					// After a refused deactivation the module is resumed, so it stays usable as
					// the active one.
					_moduleStack.Peek().Resume();
					return false;
				}
			}
			return true;
		}
	}
}
