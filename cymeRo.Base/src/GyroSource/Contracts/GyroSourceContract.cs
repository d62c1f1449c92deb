/*
 * Implements IGyroSource, and through it ISourceBase, in an abstract internal class whose members
 * fall into two behaviors. Most getters and methods throw NotImplementedException, while the
 * StatusChanged, ToggleStartStop and BatteryLevelChanged events and the CalibrationData setter
 * have empty bodies that accept input and discard it. RawGyroDataPackageReceived is the one event
 * whose add and remove throw. The ISourceBase members are implemented explicitly, so they are
 * reached only through an ISourceBase reference, not through the class type.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using zalleLixMath;

namespace cymeRo.Base.GyroSource.Contracts
{
    internal abstract class GyroSourceContract : IGyroSource
    {
        public bool HasMagnetometer => throw new NotImplementedException();

        #region calibration

        public bool IsCalibrated => throw new NotImplementedException();
        /// <summary>
        /// Assigning calibration data is accepted and dropped, so reading it back afterwards still
        /// throws rather than returning what was assigned.
        /// </summary>
        public byte[] CalibrationData { get => throw new NotImplementedException(); set { } }
        public string CalibrationInformation => throw new NotImplementedException();

        #endregion

        #region source info

        public GyroSourceStatus Status => throw new NotImplementedException();
        public string ErrorMessage => throw new NotImplementedException();
        /// <summary>
        /// Subscribing or unsubscribing does nothing, and no handler added here is ever called,
        /// since the accessors store nothing.
        /// </summary>
        public event EventHandler StatusChanged { add { } remove { } }

        public event EventHandler<CancelEventArgs> ToggleStartStop { add { } remove { } }
        public string ToggleStartStopShortcut => throw new NotImplementedException();

        #endregion
        
        #region rotation

        public Quaternion CurrentRotation => throw new NotImplementedException();

        /// <summary>
        /// Out parameters need assignment only on normal return, so throwing before setting
        /// rotation and timeStamp is allowed; callers get the exception and neither value.
        /// </summary>
        public void GetCurrentRotationAndItsTimeStamp(out Quaternion rotation, out TimeSpan timeStamp) => throw new NotImplementedException();

        #endregion

        #region battery level

        public BatteryLevel BatteryLevel => throw new NotImplementedException();
        public event EventHandler BatteryLevelChanged { add { } remove { } }

        #endregion

        #region methods

        public bool TryReinit() => throw new NotImplementedException();
        public bool StartTracking() => throw new NotImplementedException();
        public void StopTracking() => throw new NotImplementedException();
        public bool RunCalibration(IProgressView progressView) => throw new NotImplementedException();
        public void InformAboutHalt() => throw new NotImplementedException();

        #endregion

        #region events/parameters

        /// <summary>
        /// Unlike the other events in this class, adding a handler here throws, so code that
        /// subscribes to raw packages fails at subscription time.
        /// </summary>
        public event EventHandler<RawGyroDataPackageEventArgs> RawGyroDataPackageReceived { add => throw new NotImplementedException(); remove => throw new NotImplementedException(); }

        public int RawGyroDataPackageSize => throw new NotImplementedException();
        public int ExpectedRawGyroDataPackagesPerSecond => throw new NotImplementedException();

        #endregion

        #region ISourceBase

        string ISourceBase.ModelName => throw new NotImplementedException();

        string ISourceBase.ModelImageResourceName => throw new NotImplementedException();

        string ISourceBase.DevicePath => throw new NotImplementedException();

        bool ISourceBase.SetProperty(IProperty property, object value) => throw new NotImplementedException();

        object ISourceBase.GetProperty(IProperty property) => throw new NotImplementedException();

        bool ISourceBase.IsPropertyEnabled(IProperty property) => throw new NotImplementedException();

        IEnumerable<IProperty> ISourceBase.AllProperties => throw new NotImplementedException();

        #endregion
    }
}
