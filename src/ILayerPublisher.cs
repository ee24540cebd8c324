/*
 * Publishes display layers and clears them by flow, optionally by node.
 */
namespace BelreTo.Vision
{
    public interface ILayerPublisher
    {
        void Publish(LayerPublishArgs args);
        void Clear(string flowId, string nodeName = null);
    }
}
