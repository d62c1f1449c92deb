/*
 * Gives application modules an activation lifecycle made of IsActive, IsSuspended and
 * HasBeenActivated, changed only through the explicit IActivationState methods. Each transition
 * calls a virtual hook before the flags change, so subclasses react or veto without touching
 * state. Suspend and Resume need an earlier activation, and CanSuspend returns the module to its
 * never-activated state. The other members supply overridable defaults: product-name window title,
 * no power-management denies, non-modal ribbon tabs.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using cytaRia;
using zensaNix;
using zensaNix.PowerManagement;


namespace cymeRo.ViewModel
{
    internal abstract class ModuleViewModelBase: ViewModelBase, IActivationState
    {
        #region Ribbon tabs

        public abstract IEnumerable<string> ResourceNamesForRibbonTabs { get; }

        #endregion
        #region Window title

        public virtual string WindowTitle
        {
            get { return ServiceLocator.GetRequiredService<IAppInfo>().GetProductName(); }
        }

        #endregion
        #region Prevent computer from sleeping

        /// <summary>
        /// Subclasses override this to keep the computer awake; the default denies nothing.
        /// </summary>
        public virtual Denies GetCurrentPowerManagementDenies()
        {
            return Denies.None;
        }

        #endregion

        #region IsActive

        public bool IsActive
        {
            get { return this.isActive; }
            private set { SetPropertyValue(value, ref this.isActive); }
        }
        private bool isActive;

        #endregion

        #region HasBeenActivated

        public bool HasBeenActivated
        {
            get { return this.hasBeenActivated; }
            private set { SetPropertyValue(value, ref this.hasBeenActivated); }
        }
        private bool hasBeenActivated;

        #endregion

        #region IsSuspended

        public bool IsSuspended
        {
            get { return this.isSuspended; }
            private set { SetPropertyValue(value, ref this.isSuspended); }
        }
        private bool isSuspended;

        #endregion

        #region Activate

        /// <summary>
        /// A suspended module is resumed rather than activated again, so OnActivating runs only on
        /// a first activation or after CanSuspend has reset the module; it runs while IsActive is
        /// still false.
        /// </summary>
        void IActivationState.Activate()
        {
            if (this.IsActive)
                return;

            if (this.IsSuspended)
            {
                ((IActivationState)this).Resume();
                return;
            }

            this.OnActivating();

            this.IsActive = true;
            this.HasBeenActivated = true;
        }

        protected virtual void OnActivating()
        { }

        #endregion

        #region Deactivate

        /// <summary>
        /// Returns true without calling the hook if the module was never activated; otherwise
        /// OnDeactivating may veto, and accepting clears all three flags so the next Activate runs
        /// OnActivating again.
        /// </summary>
        bool IActivationState.CanSuspend()
        {
            if (!this.HasBeenActivated)
                return true;

            var args = new CancelEventArgs();
            this.OnDeactivating(args);
            if (args.Cancel)
                return false;

            this.IsSuspended = false;
            this.IsActive = false;
            this.HasBeenActivated = false;
            return true;
        }

        protected virtual void OnDeactivating(CancelEventArgs args)
        { }

        #endregion

        #region Suspend

        /// <summary>
        /// Throws if the module was never activated; a repeated call while suspended does nothing.
        /// </summary>
        void IActivationState.Suspend()
        {
            if (!this.HasBeenActivated)
                throw new InvalidOperationException("Can't suspend an inactive module.");
            
            if (this.IsSuspended)
                return;

            this.OnSuspending();

            this.IsActive = false;
            this.IsSuspended = true;
        }

        protected virtual void OnSuspending()
        { }

        #endregion

        #region Resume

        /// <summary>
        /// Throws if the module was never activated; it does nothing unless the module is
        /// suspended, and OnResuming runs while IsSuspended is still true.
        /// </summary>
        void IActivationState.Resume()
        {
            if (!this.HasBeenActivated)
                throw new InvalidOperationException("Can't resume an inactive module.");

            if (!this.IsSuspended)
                return;

            this.OnResuming();

            this.IsSuspended = false;
            this.IsActive = true;
        }

        protected virtual void OnResuming()
        { }

        #endregion

        public virtual bool AreRibbonTabsModal { get { return false; } }
    }
}
