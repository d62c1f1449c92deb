using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.Serialization;
using cymeRo.BusEvents;
using cymeRo.ViewModel;
using cytaRia;
using Xunit;

namespace cymeRo.Tests.Start
{
    public class MainWindowViewModelTests
    {
        sealed class Module : ModuleViewModelBase
        {
            public bool RefuseDeactivation;

            public override IEnumerable<string> ResourceNamesForRibbonTabs => new string[0];

            protected override void OnDeactivating(CancelEventArgs args)
            {
                args.Cancel = RefuseDeactivation;
            }
        }

        [Fact]
        public void EnteringAModuleSuspendsTheActiveOneAndLeavingItResumesItUnlessItRefuses()
        {
            var home = new Module();
            var recorder = new Module { RefuseDeactivation = true };
            var stack = new ModuleStack(home, recorder);

            stack.ActiveModule = home;
            stack.ActiveModule = recorder;
            Assert.True(home.IsSuspended);
            Assert.True(recorder.IsActive);

            // The recorder refuses: it stays on top and active, the home page stays suspended.
            stack.ActiveModule = home;
            Assert.Same(recorder, stack.ActiveModule);
            Assert.True(recorder.IsActive);
            Assert.True(home.IsSuspended);

            recorder.RefuseDeactivation = false;
            stack.Pop(false);
            Assert.Same(home, stack.ActiveModule);
            Assert.True(home.IsActive);
            Assert.False(recorder.HasBeenActivated);

            // The first module is never left without force.
            stack.Pop(false);
            Assert.Same(home, stack.ActiveModule);
        }

        [Fact]
        public void AnExitingEventSubscriberCanVetoClosingTheMainWindow()
        {
            var bus = new EventBus();
            ServiceLocator.Register(bus);
            // The recorder module's recording session takes the encoders when it is made.
            ServiceLocator.Register<IEncoderProvider>(new DefaultPolicyFactory());
            // Without its modules: they hold WPF types, which Mono lacks; ConfirmClose asks only the bus.
            var viewModel = (MainWindowViewModel)FormatterServices.GetUninitializedObject(typeof(MainWindowViewModel));
            var veto = true;
            bus.Subscribe<ExitingEventArgs>(e => e.Cancel |= veto);

            Assert.False(viewModel.ConfirmClose());
            veto = false;
            Assert.True(viewModel.ConfirmClose());
        }
    }
}
