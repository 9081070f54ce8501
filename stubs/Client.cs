// Stand-in for the game's API, not the game: the client's player, tesselation and mesh data.
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Client
{
    public interface ICoreClientAPI : ICoreAPI { }

    public interface IClientPlayer : IPlayer
    {
        void TriggerFpAnimation(EnumHandInteract anim);
    }

    public interface ITerrainMeshPool
    {
        void AddMeshData(MeshData data, int lodLevel = 1);
    }

    public interface ITesselatorAPI
    {
        void TesselateBlock(Block block, out MeshData modeldata);
        void TesselateShape(CollectibleObject collObj, Shape shape, out MeshData modeldata);
    }

    /// <summary>Vertex positions and triangle indices; the transforms move the positions for real.</summary>
    public class MeshData
    {
        /// <summary>
        /// Only positions and indices are kept: the normal, UV, colour and flag switches are
        /// ignored. The game's MeshData also allocates arrays for those, so a copy or transform
        /// here never carries them.
        /// </summary>
        public MeshData(int capacityVertices, int capacityIndices, bool withNormals = false, bool withUv = true,
            bool withRgba = true, bool withFlags = true)
        {
            Xyz = new List<float>(capacityVertices * 3);
            Indices = new List<int>(capacityIndices);
        }

        public List<float> Xyz { get; }
        public List<int> Indices { get; }
        public int VerticesCount => Xyz.Count / 3;

        public MeshData Clone()
        {
            var copy = new MeshData(VerticesCount, Indices.Count);
            copy.AddMeshData(this);
            return copy;
        }

        public void AddMeshData(MeshData data)
        {
            int offset = VerticesCount;
            Xyz.AddRange(data.Xyz);
            Indices.AddRange(data.Indices.Select(i => i + offset));
        }

        public MeshData Translate(float x, float y, float z) => Transform(Matrix4x4.CreateTranslation(x, y, z));

        public MeshData Scale(Vec3f origin, float scaleX, float scaleY, float scaleZ) =>
            Transform(Matrix4x4.CreateScale(scaleX, scaleY, scaleZ, new Vector3(origin.X, origin.Y, origin.Z)));

        public MeshData Rotate(Vec3f origin, float radX, float radY, float radZ)
        {
            var center = new Vector3(origin.X, origin.Y, origin.Z);
            return Transform(Matrix4x4.CreateRotationX(radX, center) * Matrix4x4.CreateRotationY(radY, center)
                * Matrix4x4.CreateRotationZ(radZ, center));
        }

        private MeshData Transform(Matrix4x4 matrix)
        {
            for (int i = 0; i < Xyz.Count; i += 3)
            {
                var v = Vector3.Transform(new Vector3(Xyz[i], Xyz[i + 1], Xyz[i + 2]), matrix);
                (Xyz[i], Xyz[i + 1], Xyz[i + 2]) = (v.X, v.Y, v.Z);
            }
            return this;
        }
    }
}
