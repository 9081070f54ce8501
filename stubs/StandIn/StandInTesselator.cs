// Stand-in for the game's renderer, not the game: one unit box mesh for any block or shape, and a pool that
// keeps the meshes added to it.
using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace Vintagestory.StandIn
{
    public class StandInTesselator : ITesselatorAPI, ITerrainMeshPool
    {
        public List<MeshData> Meshes { get; } = new();

        public void AddMeshData(MeshData data, int lodLevel = 1) => Meshes.Add(data);
        public void TesselateBlock(Block block, out MeshData modeldata) => modeldata = Box();
        public void TesselateShape(CollectibleObject collObj, Shape shape, out MeshData modeldata) => modeldata = Box();

        /// <summary>Six faces of four vertices and two triangles each.</summary>
        private static MeshData Box()
        {
            var mesh = new MeshData(24, 36);
            for (int axis = 0; axis < 3; axis++)
                for (int side = 0; side < 2; side++)
                {
                    int first = mesh.VerticesCount;
                    foreach (var (u, v) in new[] { (0, 0), (1, 0), (1, 1), (0, 1) })
                    {
                        var corner = new float[3];
                        (corner[axis], corner[(axis + 1) % 3], corner[(axis + 2) % 3]) = (side, u, v);
                        mesh.Xyz.AddRange(corner);
                    }
                    mesh.Indices.AddRange(new[] { first, first + 1, first + 2, first, first + 2, first + 3 });
                }
            return mesh;
        }
    }
}
