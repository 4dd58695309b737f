// Stand-in for Unity's render graph (UnityEngine.Rendering.RenderGraphModule). The scripts only import
// the namespace; this type gives it a member and does nothing.
namespace UnityEngine.Rendering.RenderGraphModule
{
    public class RenderGraph { }
}
