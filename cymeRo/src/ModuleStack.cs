/*
 * Keeps a stack of activation-state modules whose top entry is the active one. Assigning
 * ActiveModule either pushes a new module, suspending the previous top and activating the new one,
 * or unwinds down to a module already on the stack. A module is popped only if its CanSuspend
 * returns true; a refusal stops the unwinding and resumes that module. Change notifications go
 * through a handler field updated with lock-free compare-exchange loops.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using cytaRia;

internal sealed class ModuleStack
{
    public ModuleStack(params IActivationState[] modules)
    {
        // Modules is a fixed copy of the constructor arguments and does not follow the stack's
        // contents.
        Modules = modules.ToList().AsReadOnly();
    }


    /* Fields */

    private readonly Stack<IActivationState> moduleStack = new Stack<IActivationState>();
    private EventHandler activeModuleChanged = null;

    /* Interface */

    public ReadOnlyCollection<IActivationState> Modules { get; }

    public IActivationState ActiveModule
    {
        get
        {
            if (moduleStack.Count <= 0)
                return null;
            else
                return moduleStack.Peek();
        }
        set
        {
            // Assigning the current top does nothing and raises no event; otherwise the event is
            // raised even if unwinding stopped early.
            if (value != ActiveModule)
            {
                if (value == null)
                    EmptyCompact();
                else
                    SetActiveModule(value);

                DelegateHelper.RaiseEvent(this, activeModuleChanged);
            }
        }
    }

    public int ModuleCount() => moduleStack.Count;

    public void Pop(bool force)
    {
        // Without force the last remaining module is never popped; with force it can be, leaving
        // the stack empty, and the new top is resumed only when the pop actually happened.
        if (((moduleStack.Count > 1) || ((moduleStack.Count > 0) && force)) && CompactActiveModule())
        {
            ActiveModule?.Resume();

            DelegateHelper.RaiseEvent(this, activeModuleChanged);
        }
    }

    public void AddActiveModuleChangedHandler(EventHandler handler)
    {
        EventHandler current = activeModuleChanged;
        EventHandler previous;
        // If another thread changed the field between the read and the exchange, CompareExchange
        // returns the newer value and the combine is redone on it.
        do
        {
            previous = current;
            var combined = (EventHandler)Delegate.Combine(previous, handler);
            current = Interlocked.CompareExchange(ref activeModuleChanged, combined, previous);
        } while (current != previous);
    }

    public void RemoveActiveModuleChangedHandler(EventHandler handler)
    {
        EventHandler current = activeModuleChanged;
        EventHandler previous;
        do
        {
            previous = current;
            var remaining = (EventHandler)Delegate.Remove(previous, handler);
            current = Interlocked.CompareExchange(ref activeModuleChanged, remaining, previous);
        } while (current != previous);
    }

    /* Private methods */

    void EmptyCompact()
    {
        // Pops until the stack is empty or a module refuses to suspend.
        for (bool hasGoodActiveModule = true; (moduleStack.Count > 0) && hasGoodActiveModule;)
            hasGoodActiveModule = CompactActiveModule();
    }

    void SetActiveModule(IActivationState module)
    {
        if (moduleStack.Contains(module))
        {
            bool hasGoodActiveModule = true;
            // Pops entries above the target until it is on top; if one refuses, that entry stays
            // on top, having been resumed by CompactActiveModule, and the target is not resumed.
            for (; moduleStack.Peek() != module && hasGoodActiveModule; hasGoodActiveModule = CompactActiveModule()) ;

            if (hasGoodActiveModule)
                module.Resume();
        }
        else
        {
            var previousActiveModule = ActiveModule;
            // The previous top is suspended before the new module is activated and pushed.
            previousActiveModule?.Suspend();

            module.Activate();
            moduleStack.Push(module);
        }
    }
    
    bool CompactActiveModule()
    {
        var candidate = moduleStack.Peek();
        if (candidate != null)
            if (candidate.CanSuspend())
            {
                moduleStack.Pop();
            }
            else
            {
                candidate.Resume();
                return false;
            }

        return true;
    }

}
