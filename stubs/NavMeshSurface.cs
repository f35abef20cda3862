// Stands in for Unity's navigation package: a surface whose navmesh is baked in place, or in the
// background, where the bake is done a couple of frames after it starts.
using UnityEngine;
using UnityEngine.AI;

namespace Unity.AI.Navigation
{
    public class NavMeshSurface : MonoBehaviour
    {
        public NavMeshData navMeshData;

        public void BuildNavMesh()
        {
            navMeshData ??= new NavMeshData();
            Steps.Print($"NavMeshSurface.BuildNavMesh: {name} baked in place");
        }

        public AsyncOperation UpdateNavMesh(NavMeshData data)
        {
            Steps.Print($"NavMeshSurface.UpdateNavMesh: {name} baking in the background");
            return new AsyncOperation(Time.frameCount + 2);
        }
    }
}
