// Stand-in for the game's API, not the game: positions, facings, vectors and math helpers that the mod calls.
using System;
using System.Linq;

namespace Vintagestory.API.MathTools
{
    public class BlockPos : IEquatable<BlockPos>
    {
        public int X, Y, Z;

        public BlockPos(int x, int y, int z) { X = x; Y = y; Z = z; }

        public BlockPos Copy() => new BlockPos(X, Y, Z);
        public BlockPos AddCopy(int dx, int dy, int dz) => new BlockPos(X + dx, Y + dy, Z + dz);
        public BlockPos AddCopy(BlockFacing facing) => AddCopy(facing.Normali.X, facing.Normali.Y, facing.Normali.Z);
        public float HorDistanceSqTo(double x, double z) => (float)((X - x) * (X - x) + (Z - z) * (Z - z));
        public Vec3d ToVec3d() => new Vec3d(X, Y, Z);

        public bool Equals(BlockPos other) => other != null && X == other.X && Y == other.Y && Z == other.Z;
        public override bool Equals(object obj) => Equals(obj as BlockPos);
        public override int GetHashCode() => HashCode.Combine(X, Y, Z);
    }

    public class BlockFacing
    {
        public static readonly BlockFacing NORTH = new("north", new Vec3i(0, 0, -1));
        public static readonly BlockFacing EAST = new("east", new Vec3i(1, 0, 0));
        public static readonly BlockFacing SOUTH = new("south", new Vec3i(0, 0, 1));
        public static readonly BlockFacing WEST = new("west", new Vec3i(-1, 0, 0));
        public static readonly BlockFacing UP = new("up", new Vec3i(0, 1, 0));
        public static readonly BlockFacing[] HORIZONTALS = { NORTH, EAST, SOUTH, WEST };

        private BlockFacing(string code, Vec3i normali) { Code = code; Normali = normali; }

        public string Code { get; }
        public Vec3i Normali { get; }

        /// <summary>
        /// For UP this gives null. This stub has no DOWN at all, so FromCode("down") is null too.
        /// In the game, UP's opposite is DOWN, and every facing has an opposite.
        /// </summary>
        public BlockFacing Opposite =>
            HORIZONTALS.FirstOrDefault(f => f.Normali.X == -Normali.X && f.Normali.Z == -Normali.Z && Normali.Y == 0);

        public static BlockFacing FromCode(string code) => HORIZONTALS.Append(UP).FirstOrDefault(f => f.Code == code);

        /// <summary>North at 0, then east, south and west a quarter turn apart.</summary>
        public static BlockFacing HorizontalFromAngle(float radians) =>
            HORIZONTALS[((int)Math.Round(radians / (MathF.PI / 2)) % 4 + 4) % 4];
    }

    public class Vec3d
    {
        public double X, Y, Z;

        public Vec3d(double x, double y, double z) { X = x; Y = y; Z = z; }

        public Vec3d Add(double x, double y, double z) { X += x; Y += y; Z += z; return this; }
    }

    public class Vec3f
    {
        public float X, Y, Z;

        public Vec3f(float x, float y, float z) { X = x; Y = y; Z = z; }
    }

    public class Vec3i
    {
        public int X, Y, Z;

        public Vec3i(int x, int y, int z) { X = x; Y = y; Z = z; }

        /// <summary>The 26 offsets to the blocks that share a face, an edge or a corner.</summary>
        public static readonly Vec3i[] DirectAndIndirectNeighbours =
            (from x in new[] { -1, 0, 1 } from y in new[] { -1, 0, 1 } from z in new[] { -1, 0, 1 }
             where x != 0 || y != 0 || z != 0
             select new Vec3i(x, y, z)).ToArray();
    }

    public class Vec4i
    {
        public int X, Y, Z, W;

        public Vec4i(BlockPos pos, int w) { X = pos.X; Y = pos.Y; Z = pos.Z; W = w; }
    }

    public static class GameMath
    {
        public const float DEG2RAD = MathF.PI / 180f;

        /// <summary>
        /// Math.Clamp throws when min is above max, whereas the game's GameMath.Clamp just compares
        /// and returns a bound without throwing.
        /// </summary>
        public static float Clamp(float value, float min, float max) => Math.Clamp(value, min, max);
        public static int Clamp(int value, int min, int max) => Math.Clamp(value, min, max);
        public static float Sqrt(double value) => (float)Math.Sqrt(value);
    }
}
