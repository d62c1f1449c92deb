using System;
using System.IO;
using System.Linq;
using System.Threading;
using cytaRia;
using Xunit;

namespace cymeRo.Tests.cytaRia
{
    public class UtilityTests
    {
        sealed class FailingDisposable : IDisposable
        {
            public int Disposed;

            public void Dispose()
            {
                Disposed++;
                throw new InvalidOperationException();
            }
        }

        [Fact]
        public void TimeSpansFromSecondsKeepEveryTick()
        {
            Assert.Equal(3333333, TimeSpanHelper.FromSecondsPrecise(1 / 3.0).Ticks);
            Assert.Equal(-166667, (-1 / 60.0).FromSecondsPrecise().Ticks);
            Assert.Equal(15, TimeSpanHelper.FromMillisecondsPrecise(0.0015).Ticks);
        }

        [Fact]
        public void ChronometersShiftAndStop()
        {
            IChronometer shifted = Chronometers.Shift(Chronometers.FromNow(), TimeSpan.FromHours(1));
            IChronometer stopped = Chronometers.Stop(shifted);
            Thread.Sleep(20);

            Assert.True(shifted.Value > stopped.Value);
            Assert.True(stopped.Value >= TimeSpan.FromHours(1));
            Assert.Equal(stopped.Value, Chronometers.Stop(stopped).Value);
            Assert.Equal(TimeSpan.Zero, Chronometers.Zero.Value);
            Assert.True(Chronometers.FromNow(false).Value >= TimeSpan.Zero);
        }

        [Fact]
        public void SafeDisposeKeepsGoingPastFailures()
        {
            var first = new FailingDisposable();
            var second = new FailingDisposable();
            DisposableHelper.SafeDispose(first, "not disposable", null, second);
            Assert.Equal(1, first.Disposed);
            Assert.Equal(1, second.Disposed);

            FailingDisposable field = first;
            DisposableHelper.SafeDisposeAndClear(ref field);
            Assert.Null(field);
            Assert.Equal(2, first.Disposed);
        }

        [Fact]
        public void MemoryStreamBagWritersGiveTheirBytesAndStartEmptyAgain()
        {
            BinaryWriter writer = MemoryStreamBag.AquireWriter();
            writer.Write("Größe");
            writer.Write(42);
            byte[] bytes = MemoryStreamBag.Release(writer);

            using (var reader = new BinaryReader(new MemoryStream(bytes), MemoryStreamBag.DefaultEncoding))
            {
                Assert.Equal("Größe", reader.ReadString());
                Assert.Equal(42, reader.ReadInt32());
            }
            BinaryWriter next = MemoryStreamBag.AquireWriter();
            next.Write((byte)1);
            Assert.Equal(new byte[] { 1 }, MemoryStreamBag.Release(next));
        }

        [Fact]
        public void FileTypesMatchAndSetTheirExtension()
        {
            var type = new FileType("Calibration", "calib");

            Assert.Equal(".calib", type.Extension);
            Assert.Equal("Calibration (*.calib)|*.calib", type.FileDialogFilter);
            Assert.True(type.IsMatchingExtension(@"C:\a\b.CALIB"));
            Assert.False(type.IsMatchingExtension("b.calib.txt"));
            Assert.Equal("b.calib", type.SetExtension("b.txt"));
        }

        [Fact]
        public void IniFilesAreReadBySection()
        {
            string path = Path.GetTempFileName();
            try
            {
                File.WriteAllLines(path, new[] { "top = 1", "; comment", "[High Accuracy]", "Laser Power=150", "", "[Default]", "# x", "DisplayName = Plain" });

                var groups = FileUtils.ReadIniFile(path).ToArray();

                Assert.Equal(new[] { "", "High Accuracy", "Default" }, groups.Select(g => g.Key));
                Assert.Equal("150", groups[1].Single(p => p.Key == "Laser Power").Value);
                Assert.Equal("Plain", groups[2].Single().Value);
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Theory]
        [InlineData(PlatformID.Win32NT, 6, 1, true, false, false, false)]
        [InlineData(PlatformID.Win32NT, 6, 3, true, true, true, false)]
        [InlineData(PlatformID.Win32NT, 10, 0, true, true, false, true)]
        [InlineData(PlatformID.Win32NT, 6, 0, false, false, false, false)]
        [InlineData(PlatformID.Unix, 10, 0, false, false, false, false)]
        public void WindowsVersions(PlatformID platform, int major, int minor, bool win7, bool win8, bool win81, bool win10)
        {
            var os = new OperatingSystem(platform, new Version(major, minor));

            Assert.Equal(new[] { win7, win8, win81, win10 }, new[] { os.IsWindows7OrHigher(), os.IsWindows8OrHigher(), os.IsWindows8_1(), os.IsWindows10OrHigher() });
        }

        [Fact]
        public void AThreadThatDoesNotEndIsAborted()
        {
            var stuck = new Thread(() => { while (true) Thread.Sleep(5); });
            var quick = new Thread(() => { });
            stuck.Start();
            quick.Start();

            stuck.JoinOrAbort(50);
            ThreadHelper.JoinOrAbort(quick, TimeSpan.FromSeconds(5));

            Assert.True(stuck.IsAborted());
            Assert.True(stuck.Join(5000));
            Assert.True(ThreadHelper.HasFinished(stuck));
            Assert.False(quick.IsAborted());
            Assert.True(quick.HasFinished());
        }

        [Fact]
        public void AsyncRaisesRunOnThePool()
        {
            using (var raised = new ManualResetEventSlim())
            {
                object sender = null;
                DelegateHelper.RaiseEventAsync(this, (s, e) => { sender = s; raised.Set(); });
                Assert.True(raised.Wait(5000));
                Assert.Same(this, sender);
            }
            DelegateHelper.RaiseEvent(this, null);
        }

        [Fact]
        public void ThrowInnerRethrowsTheFirstInnerException()
        {
            var inner = new ApplicationException("inner");
            var thrown = Assert.Throws<ApplicationException>(() => ExceptionHelper.ThrowInner(new AggregateException(inner, new Exception())));
            Assert.Same(inner, thrown);
        }
    }
}
