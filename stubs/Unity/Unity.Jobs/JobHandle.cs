// Stands in for the Unity engine: job handles; jobs here run at once, so a handle is always complete.
namespace Unity.Jobs
{
    public struct JobHandle
    {
        public void Complete() { }
    }
}
