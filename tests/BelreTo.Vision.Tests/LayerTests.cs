/*
 * Tests the singleton layer store, which keeps the latest layer set per flow and node and releases
 * owned content through a static Disposer hook. It also tests the helper that turns stored sets
 * into combo entries and resolves which layers to draw. The store, its Disposer and the frame
 * registry are shared static state, so test parallelization is disabled for the assembly. Each
 * test clears the store first and undoes its hooks in finally.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BelreTo.Vision.Tests
{
    public class VisionLayerStoreTests
    {
        /// <summary>
        /// Builds publish args for one flow, node and run stamp holding the given layers.
        /// </summary>
        private static LayerPublishArgs Args(string flow, string node, string run, params LayerItem[] layers)
        {
            var args = new LayerPublishArgs { FlowId = flow, NodeName = node, RunStamp = run };
            args.Layers.AddRange(layers);
            return args;
        }

        [Fact]
        public void Publish_OverwritesByNodeAndFlow_ReleasingOwnedImagesOnlyOnANewRun()
        {
            var store = VisionLayerStore.Instance;
            store.ClearAll();
            var released = new List<object>();
            // Records released content instead of disposing it, so the test can see exactly what
            // was freed and in what order.
            VisionLayerStore.Disposer = released.Add;
            var published = new List<LayerPublishArgs>();
            store.LayerPublished += published.Add;
            try
            {
                var owned = new LayerItem("img", LayerKind.Image, "bitmap-1", owned: true);
                var borrowed = new LayerItem("ext", LayerKind.Image, "external");
                var first = Args("F1", "Cam", "001", owned, borrowed);
                store.Publish(first);
                // Publishing an empty set for an existing key is expected to leave the earlier set
                // in place. The lowercase lookup below shows that keys ignore case.
                store.Publish(Args("F1", "Cam", "001"));
                Assert.Same(first, store.GetLatest("f1", "cam"));

                var sameRun = Args("F1", "Cam", "001", new LayerItem("edge", LayerKind.Contour, "c"));
                // Replacing within the same run stamp "001" must not release the old set's owned
                // image, so bitmap-1 stays untouched.
                store.Publish(sameRun);
                Assert.Same(sameRun, store.GetLatest("F1", "Cam"));
                Assert.Equal("bitmap-1", owned.Content);
                Assert.Empty(released);

                var owned2 = new LayerItem("img", LayerKind.Image, "bitmap-2", owned: true);
                // owned2 replaces sameRun under the same run, with no release. The next publish,
                // under run "002", then releases the owned image of the set it replaces (bitmap-2)
                // and nulls its Content. The borrowed external content is never released.
                store.Publish(Args("F1", "Cam", "001", owned2));
                store.Publish(Args("F1", "Cam", "002", new LayerItem("img", LayerKind.Image, "bitmap-3", owned: true)));
                Assert.Equal(new object[] { "bitmap-2" }, released);
                Assert.Null(owned2.Content);
                Assert.Equal("external", borrowed.Content);
                // Five publishes were made, and the test expects four events.
                Assert.Equal(4, published.Count);
            }
            finally
            {
                store.LayerPublished -= published.Add;
                VisionLayerStore.Disposer = null;
                store.ClearAll();
            }
        }

        [Fact]
        public void Queries_KeepFlowsApart_AndFindTheNewestRunOfANode()
        {
            var store = VisionLayerStore.Instance;
            store.ClearAll();
            var item = new LayerItem("img", LayerKind.Image, "x");
            // One non-owned item is shared by all four entries, so clearing releases nothing here.
            store.Publish(Args("F1", "Cam", "002", item));
            store.Publish(Args("F1", "Blob", "001", item));
            store.Publish(Args("F10", "Cam", "003", item));
            store.Publish(Args("F2", "Cam", "001", item));

            // F1 and F10 share a prefix, and only F1's two nodes may come back.
            Assert.Equal(new[] { "Blob", "Cam" }, store.GetFlowLayers("F1").Select(a => a.NodeName).OrderBy(n => n));
            // Node lookup ignores case and picks the newest run. Cam has stamps 002 in F1, 003 in
            // F10 and 001 in F2, so F10 wins.
            Assert.Equal("F10", store.GetLatestByNode("cam").FlowId);
            // An empty node name matches nothing.
            Assert.Null(store.GetLatestByNode(""));
            Assert.Equal(4, store.GetAllLatest().Count);
            store.ClearAll();
        }

        [Fact]
        public void Clear_DropsANodeAFlowOrEverything_ReleasingOwnedImages()
        {
            var store = VisionLayerStore.Instance;
            store.ClearAll();
            var released = new List<object>();
            VisionLayerStore.Disposer = released.Add;
            var cleared = new List<(string, string)>();
            void OnCleared(string flow, string node) => cleared.Add((flow, node));
            store.FlowCleared += OnCleared;
            try
            {
                store.Publish(Args("F1", "A", "1", new LayerItem("i", LayerKind.Image, "a", owned: true)));
                store.Publish(Args("F1", "B", "1", new LayerItem("i", LayerKind.Image, "b", owned: true)));
                store.Publish(Args("F1", "C", "1", new LayerItem("i", LayerKind.Image, "c", owned: true)));
                store.Publish(Args("F10", "A", "1", new LayerItem("i", LayerKind.Image, "d", owned: true)));

                // Clearing one node releases only that node's owned image "a".
                store.Clear("F1", "A");
                Assert.Null(store.GetLatest("F1", "A"));
                Assert.NotNull(store.GetLatest("F1", "B"));
                Assert.Equal(new object[] { "a" }, released);

                // Clearing flow F1 drops B and C but must leave F10 alone.
                store.Clear("F1");
                Assert.Empty(store.GetFlowLayers("F1"));
                Assert.NotNull(store.GetLatest("F10", "A"));
                // Sorted because the order of release within a flow clear is not pinned.
                Assert.Equal(new object[] { "a", "b", "c" }, released.OrderBy(o => o));

                store.ClearAll();
                Assert.Empty(store.GetAllLatest());
                Assert.Equal(4, released.Count);
                // FlowCleared reports the node for a node clear, a null node for a flow clear, and
                // nulls for ClearAll.
                Assert.Equal(new[] { ("F1", "A"), ("F1", (string)null), ((string)null, (string)null) }, cleared);
            }
            finally
            {
                store.FlowCleared -= OnCleared;
                VisionLayerStore.Disposer = null;
            }
        }
    }

    public class LayerComboHelperTests
    {
        [Fact]
        public void BuildEntries_ListsEachNodeHeaderThenItsNamedLayers()
        {
            // Layers with a null name are left out, and a set without a node name is skipped
            // entirely.
            var cam = new LayerPublishArgs { NodeName = "Cam" };
            cam.Layers.Add(new LayerItem("img", LayerKind.Image, "x"));
            cam.Layers.Add(new LayerItem(null, LayerKind.Text, "unnamed"));
            cam.Layers.Add(new LayerItem("edge", LayerKind.Contour, "c"));
            var nameless = new LayerPublishArgs();
            nameless.Layers.Add(new LayerItem("hidden", LayerKind.Region, "r"));
            var blob = new LayerPublishArgs { NodeName = "Blob" };
            blob.Layers.Add(new LayerItem("region", LayerKind.Region, "r"));

            var entries = LayerComboHelper.BuildEntries("F1", new List<LayerPublishArgs> { cam, nameless, blob });

            // A fixed first entry comes before each node header, and each named layer follows its
            // header indented by a full-width space and a branch mark.
            Assert.Equal(new[] { "最新运行", "Cam", "　└ img", "　└ edge", "Blob", "　└ region" },
                         entries.Select(e => e.Display));
            // The first entry carries no node, and headers carry a node with a null layer name.
            Assert.Null(entries[0].NodeName);
            Assert.Equal(("Cam", null), (entries[1].NodeName, entries[1].LayerName));
            Assert.Equal(("Cam", "edge"), (entries[3].NodeName, entries[3].LayerName));
        }

        [Fact]
        public void ResolveLayers_BorrowsAnotherNodesImage_ShowsAnImageAlone_AndFindsNothingForAnUnknownName()
        {
            var store = VisionLayerStore.Instance;
            store.ClearAll();
            var image = new LayerItem("img", LayerKind.Image, "bitmap");
            var cam = new LayerPublishArgs { FlowId = "F1", NodeName = "Cam", RunStamp = "1" };
            cam.Layers.Add(image);
            var region = new LayerItem("region", LayerKind.Region, "r");
            var blob = new LayerPublishArgs { FlowId = "F1", NodeName = "Blob", RunStamp = "1" };
            blob.Layers.Add(region);
            store.Publish(cam);
            store.Publish(blob);
            try
            {
                // Layer names match without regard to case. When a flow id is given, the image
                // published by Cam in the same flow is put before Blob's region.
                Assert.Equal(new[] { image, region }, LayerComboHelper.ResolveLayers(blob, "REGION", "F1"));
                // Without a flow id, no image is borrowed from the store.
                Assert.Equal(new[] { region }, LayerComboHelper.ResolveLayers(blob, "region"));
                // A null layer name with a flow id still yields the borrowed image plus Blob's
                // layers.
                Assert.Equal(new[] { image, region }, LayerComboHelper.ResolveLayers(blob, null, "F1"));
                // Choosing an image layer shows it alone.
                Assert.Equal(new[] { image }, LayerComboHelper.ResolveLayers(cam, "img", "F1"));
                // An unknown layer name yields an empty result, not the borrowed image.
                Assert.Empty(LayerComboHelper.ResolveLayers(cam, "missing", "F1"));
            }
            finally
            {
                store.ClearAll();
            }
        }
    }
}
