using System;
using System.Collections.Generic;
using System.Linq;
using cymeRo.Base;
using cymeRo.Base.GyroSource;
using cymeRo.JoyCon;
using cymeRo.PsMove;
using cymeRo.WiiMotionPlus;
using Xunit;

namespace cymeRo.Tests.Gyro
{
    /// <summary>
    /// The three providers as the program creates them, on a machine with no controller and no
    /// Bluetooth radio.
    /// </summary>
    public class GyroProviderTests
    {
        public static IEnumerable<object[]> Providers()
        {
            yield return new object[] { PsGyroSourceProvider.Instance };
            yield return new object[] { WiiGyroSourceProvider.Instance };
            yield return new object[] { JoyConGyroSourceProvider.Instance };
        }

        [Theory]
        [MemberData(nameof(Providers))]
        public void WithoutControllersTheProviderListsNoSourceButOffersPairing(IGyroSourceProvider provider)
        {
            Assert.Empty(provider.Enumerate());
            Assert.True(provider.SupportsPairing);
            Assert.False(string.IsNullOrEmpty(provider.SupportedDevice.Name));
        }

        /// <summary>
        /// A progress view that cancels once the procedure prompts to turn the radio on.
        /// </summary>
        sealed class CancelOnPromptView : IProgressView
        {
            public readonly List<string> Stages = new List<string>();
            public readonly List<string> Prompts = new List<string>();

            public string Stage
            {
                get { return Stages.LastOrDefault(); }
                set { Stages.Add(value); }
            }

            public string Prompt
            {
                get { return Prompts.LastOrDefault(); }
                set
                {
                    Prompts.Add(value);
                    if (value != null)
                        Cancel?.Invoke(this, EventArgs.Empty);
                }
            }

            public event EventHandler<EventArgs> Cancel;

            public bool Warn(string message, Uri link) => false;
        }

        [Theory]
        [MemberData(nameof(Providers))]
        public void PairingWithoutARadioStaysInItsFirstStageAndAsksToTurnTheRadioOn(IGyroSourceProvider provider)
        {
            var view = new CancelOnPromptView();

            Assert.False(provider.RunPairing(view, () => false, out _));

            var stage = Assert.Single(view.Stages);
            Assert.False(string.IsNullOrEmpty(stage));
            Assert.Equal(2, view.Prompts.Count);
            Assert.Null(view.Prompts[0]);
            Assert.False(string.IsNullOrEmpty(view.Prompts[1]));
        }
    }
}
