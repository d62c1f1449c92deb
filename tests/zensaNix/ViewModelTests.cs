using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using zensaNix;
using zensaNix.ValueConverters;
using Xunit;

namespace cymeRo.Tests.zensaNix
{
    public class ViewModelTests
    {
        sealed class Model : ViewModelBase
        {
            int count;
            public int Count
            {
                get { return count; }
                set { SetPropertyValue(value, ref count); }
            }

            string text;
            public string Text
            {
                get { return text; }
                set { SetPropertyValue(value, ref text, nameof(Text), "Length"); }
            }
        }

        [Fact]
        public void SetPropertyValueRaisesPropertyChangedOnlyWhenTheValueChanges()
        {
            var model = new Model();
            var raised = new List<string>();
            model.PropertyChanged += (s, e) => raised.Add(e.PropertyName);

            model.Count = 0;
            model.Count = 3;
            model.Count = 3;
            model.Text = "a";
            model.Text = "a";

            Assert.Equal(new[] { "Count", "Text", "Length" }, raised);
            Assert.Equal(3, model.Count);
        }

        [Fact]
        public void DelegateCommandAsksItsConditionAndTellsWhenToAskAgain()
        {
            bool allowed = false;
            int executed = 0, changed = 0;
            var command = new DelegateCommand(() => executed++, () => allowed);
            command.CanExecuteChanged += (s, e) => changed++;

            Assert.False(command.CanExecute(null));
            allowed = true;
            command.InvalidateCanExecute();
            Assert.True(command.CanExecute(null));
            command.Execute(null);

            Assert.Equal(1, changed);
            Assert.Equal(1, executed);
            Assert.False(DelegateCommand.UnavailableCommand.CanExecute(null));
            Assert.True(new DelegateCommand(p => { }, null).CanExecute(null));
        }

        [Fact]
        public void AsyncDelegateCommandCannotRunAgainWhileItsTaskRuns()
        {
            // Without a context the command's continuation runs inside SetResult.
            SynchronizationContext.SetSynchronizationContext(null);
            var running = new TaskCompletionSource<bool>();
            var command = new AsyncDelegateCommand(() => running.Task, () => true, false);

            command.Execute(null);
            Assert.False(command.CanExecute(null));
            running.SetResult(true);

            Assert.True(command.CanExecute(null));
        }

        enum Layout
        {
            [Description("Colour in depth")]
            ColorInDepth,
            Depth,
        }

        [Fact]
        public void ConvertValuesPairsEachValueWithItsDescriptionOrName()
        {
            var pairs = new[] { Layout.Depth, Layout.ColorInDepth }.ConvertValues();

            Assert.Equal(new[]
            {
                new KeyValuePair<Layout, string>(Layout.Depth, "Depth"),
                new KeyValuePair<Layout, string>(Layout.ColorInDepth, "Colour in depth"),
            }, pairs);
        }
    }
}
