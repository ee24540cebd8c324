/*
 * Tests a static frame registry and a singleton engine manager. The frame tests count change
 * notifications across register, re-register, unregister and clear calls. They also check that a
 * change handler can wait on another thread that reads the registry. The engine test expects
 * discovery on Linux to find nothing, so no engine can be loaded or made current.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace BelreTo.Vision.Tests
{
    public class VisualFrameManagerTests
    {
        [Fact]
        public void Register_Rename_Unregister_Clear_RaiseFramesChanged()
        {
            // The registry is static and shared with other tests, so start from empty before
            // subscribing.
            VisualFrameManager.Clear();
            int changes = 0;
            void OnChanged() => changes++;
            VisualFrameManager.FramesChanged += OnChanged;
            try
            {
                VisualFrameManager.Register("cam1", "Top", tag: 7);
                VisualFrameManager.Register("cam2", null);
                // Re-registering an existing id with a null name is expected to keep its display
                // name "Top" and its tag 7.
                var renamed = VisualFrameManager.Register("cam1", null);
                Assert.Equal(("cam1", "Top", (object)7), (renamed.Id, renamed.DisplayName, renamed.Tag));
                VisualFrameManager.Register("cam1", "Bottom");
                Assert.Equal("Bottom", VisualFrameManager.GetDisplayName("cam1"));
                // A frame registered with a null name reports its id as its display name.
                Assert.Equal("cam2", VisualFrameManager.GetDisplayName("cam2"));
                // An unregistered id is expected to come back as its own display name rather than
                // null.
                Assert.Equal("unknown", VisualFrameManager.GetDisplayName("unknown"));
                Assert.Equal(new[] { "cam1", "cam2" }, VisualFrameManager.GetAll().Select(f => f.Id));

                Assert.True(VisualFrameManager.Unregister("cam2"));
                Assert.False(VisualFrameManager.Unregister("cam2"));
                Assert.Null(VisualFrameManager.GetFrame("cam2"));
                VisualFrameManager.Clear();
                VisualFrameManager.Clear();
                Assert.Empty(VisualFrameManager.GetAll());
                // Eight mutating calls follow the subscription, and the test pins the notification
                // count at six.
                Assert.Equal(6, changes);
            }
            finally
            {
                VisualFrameManager.FramesChanged -= OnChanged;
            }
        }

        [Fact]
        public void Clear_RaisesFramesChangedOutsideTheLock_SoAHandlerCanWaitOnAnotherThreadReadingFrames()
        {
            // Gives Clear a frame to remove before the handler is attached.
            VisualFrameManager.Register("cam1", "Top");
            bool? readBack = null;
            // Wait returns false on timeout, so readBack is false if the background read stays
            // blocked for two seconds while the handler runs.
            void OnChanged() => readBack = Task.Run(() => VisualFrameManager.GetAll().Count).Wait(TimeSpan.FromSeconds(2));
            VisualFrameManager.FramesChanged += OnChanged;
            try
            {
                VisualFrameManager.Clear();
                Assert.True(readBack);
            }
            finally
            {
                VisualFrameManager.FramesChanged -= OnChanged;
            }
        }
    }

    public class VisualEngineManagerTests
    {
        [Fact]
        public void Discover_FindsNoEngineOnLinux_SoNoneCanBeLoadedOrMadeCurrent()
        {
            var manager = VisualEngineManager.Instance;
            manager.Discover();
            Assert.True(manager.Discovered);
            Assert.Empty(manager.Engines);
            Assert.Null(manager.GetOrLoad("Dvp"));
            Assert.False(manager.SetCurrent("Dvp"));
            Assert.Null(manager.Current);
        }
    }
}
