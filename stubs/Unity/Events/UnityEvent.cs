// Stand-in for UnityEngine.Events: the plug-in imports the namespace and calls none of it; an assembly holds a namespace only through a type in it.
namespace UnityEngine.Events
{
    public delegate void UnityAction();
}
