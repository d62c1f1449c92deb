/*
 * Implements ISoundSource, and through it ISourceBase, as an abstract internal class whose members
 * all throw NotImplementedException: the mode list and default, the readable and writable current
 * mode, streaming start and stop, both events and the status members. The ISourceBase members are
 * explicit implementations, visible only through an ISourceBase reference.
 */
using System;
using System.Collections.Generic;

namespace cymeRo.Base.SoundSource.Contracts
{
    internal abstract class SoundSourceContract : ISoundSource
    {
        #region source capabilities

        public IEnumerable<SoundMode> SupportedModes => throw new NotImplementedException();
        public SoundMode DefaultMode => throw new NotImplementedException();

        #endregion
        
        #region methods
        
        /// <summary>
        /// Both reading and assigning CurrentMode throw, so even a mode taken from SupportedModes
        /// or DefaultMode could not be set here, and those reads throw as well.
        /// </summary>
        public SoundMode CurrentMode { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        
        public bool StartStreaming() => throw new NotImplementedException();
        public void StopStreaming() => throw new NotImplementedException();
        
        #endregion

        #region events

        // Current sound frame.
        public event EventHandler<SoundDataReadyArgs> SoundDataReady
        {
            // Subscribing throws, so no handler can be attached and no sound frame ever reaches a
            // caller.
            add => throw new NotImplementedException();
            remove => throw new NotImplementedException();
        }

        #endregion

        #region source info
        
        public SoundSourceStatus Status => throw new NotImplementedException();
        public string ErrorMessage => throw new NotImplementedException();
        /// <summary>
        /// StatusChanged also throws on add and remove, so code that subscribes before reading
        /// Status fails at the subscription step.
        /// </summary>
        public event EventHandler StatusChanged
        {
            add => throw new NotImplementedException();
            remove => throw new NotImplementedException();
        }

        #endregion

        #region ISourceBase
        
        string ISourceBase.ModelName => throw new NotImplementedException();
        string ISourceBase.ModelImageResourceName => throw new NotImplementedException();
        string ISourceBase.DevicePath => throw new NotImplementedException();

        bool ISourceBase.SetProperty(IProperty property, object value)
            => throw new NotImplementedException();
        
        object ISourceBase.GetProperty(IProperty property)
            => throw new NotImplementedException();
        
        bool ISourceBase.IsPropertyEnabled(IProperty property)
            => throw new NotImplementedException();

        IEnumerable<IProperty> ISourceBase.AllProperties
            => throw new NotImplementedException();

        #endregion
    }
}
