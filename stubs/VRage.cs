// Stand-in for VRage, the engine layer of Space Engineers: only the types and members
// that src/ uses, with the data they hold. Not the game itself.
using System;
using System.Collections.Generic;
using Sandbox.Game;
using VRage.Game.Components;
using VRage.Game.Entity;
using VRage.ObjectBuilders;
using VRage.Utils;
using VRageMath;

namespace VRageMath
{
    public struct Vector3D
    {
        public double X, Y, Z;

        public Vector3D(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public static double DistanceSquared(Vector3D a, Vector3D b)
        {
            double x = a.X - b.X, y = a.Y - b.Y, z = a.Z - b.Z;
            return x * x + y * y + z * z;
        }

        public override string ToString() => $"X:{X} Y:{Y} Z:{Z}";
    }

    public struct MatrixD
    {
        public Vector3D Translation;
    }
}

namespace VRage
{
    /// <summary>A fixed-point amount of items.</summary>
    public struct MyFixedPoint : IComparable<MyFixedPoint>
    {
        private readonly decimal m_value;

        private MyFixedPoint(decimal value)
        {
            m_value = Math.Round(value, 6);
        }

        public static implicit operator MyFixedPoint(int value) => new MyFixedPoint(value);
        public static explicit operator MyFixedPoint(decimal value) => new MyFixedPoint(value);
        public static explicit operator MyFixedPoint(double value) => new MyFixedPoint((decimal)value);
        public static explicit operator decimal(MyFixedPoint value) => value.m_value;
        public static explicit operator double(MyFixedPoint value) => (double)value.m_value;

        public static MyFixedPoint operator +(MyFixedPoint a, MyFixedPoint b) => new MyFixedPoint(a.m_value + b.m_value);
        public static MyFixedPoint operator -(MyFixedPoint a, MyFixedPoint b) => new MyFixedPoint(a.m_value - b.m_value);
        public static bool operator ==(MyFixedPoint a, MyFixedPoint b) => a.m_value == b.m_value;
        public static bool operator !=(MyFixedPoint a, MyFixedPoint b) => a.m_value != b.m_value;
        public static bool operator <(MyFixedPoint a, MyFixedPoint b) => a.m_value < b.m_value;
        public static bool operator >(MyFixedPoint a, MyFixedPoint b) => a.m_value > b.m_value;
        public static bool operator <=(MyFixedPoint a, MyFixedPoint b) => a.m_value <= b.m_value;
        public static bool operator >=(MyFixedPoint a, MyFixedPoint b) => a.m_value >= b.m_value;

        public static MyFixedPoint Floor(MyFixedPoint value) => new MyFixedPoint(Math.Floor(value.m_value));

        public int CompareTo(MyFixedPoint other) => m_value.CompareTo(other.m_value);
        public override bool Equals(object obj) => obj is MyFixedPoint other && other.m_value == m_value;
        public override int GetHashCode() => m_value.GetHashCode();
        public override string ToString() => m_value.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }
}

namespace VRage.Utils
{
    public struct MyStringHash : IEquatable<MyStringHash>
    {
        public MyStringHash(string value)
        {
            String = value ?? "";
        }

        public string String { get; }

        public bool Equals(MyStringHash other) => (String ?? "") == (other.String ?? "");
        public override bool Equals(object obj) => obj is MyStringHash other && Equals(other);
        public override int GetHashCode() => (String ?? "").GetHashCode();
        public override string ToString() => String;
    }
}

namespace VRage.ObjectBuilders
{
    /// <summary>The type of an object builder, known by its name: MyObjectBuilder_ and the type.</summary>
    public struct MyObjectBuilderType : IEquatable<MyObjectBuilderType>
    {
        private const string Prefix = "MyObjectBuilder_";
        private readonly string m_name;

        private MyObjectBuilderType(string name)
        {
            m_name = name;
        }

        /// <summary>
        /// In this stub any string that starts with MyObjectBuilder_ and has more after it parses,
        /// whether or not such a type exists. The game's TryParse only accepts names of registered
        /// object builder types and returns false for others.
        /// </summary>
        public static bool TryParse(string value, out MyObjectBuilderType type)
        {
            type = default(MyObjectBuilderType);
            if (value == null || !value.StartsWith(Prefix) || value.Length == Prefix.Length)
                return false;
            type = new MyObjectBuilderType(value);
            return true;
        }

        public static bool operator ==(MyObjectBuilderType a, MyObjectBuilderType b) => a.Equals(b);
        public static bool operator !=(MyObjectBuilderType a, MyObjectBuilderType b) => !a.Equals(b);
        public bool Equals(MyObjectBuilderType other) => m_name == other.m_name;
        public override bool Equals(object obj) => obj is MyObjectBuilderType other && Equals(other);
        public override int GetHashCode() => m_name?.GetHashCode() ?? 0;
        public override string ToString() => m_name;
    }

    public class MyObjectBuilder_Base
    {
        public MyObjectBuilderType TypeId;
        public string SubtypeName;

        public VRage.Game.MyDefinitionId GetId() => new VRage.Game.MyDefinitionId(TypeId, SubtypeName);
    }

    public static class MyObjectBuilderSerializer
    {
        /// <summary>
        /// This stub creates only two classes: the gas container builder for that exact type name,
        /// and a plain physical object builder for every other id. The game's serializer instead
        /// creates the builder class registered for the id's type, so code that checks the returned
        /// object's class sees different results here.
        /// </summary>
        public static MyObjectBuilder_Base CreateNewObject(VRage.Game.MyDefinitionId id)
        {
            var builder = id.TypeId.ToString() == "MyObjectBuilder_GasContainerObject"
                ? new Sandbox.Common.ObjectBuilders.Definitions.MyObjectBuilder_GasContainerObject()
                : new VRage.Game.MyObjectBuilder_PhysicalObject();
            builder.TypeId = id.TypeId;
            builder.SubtypeName = id.SubtypeName;
            return builder;
        }
    }
}

namespace VRage.Game
{
    public struct MyDefinitionId : IEquatable<MyDefinitionId>
    {
        public MyDefinitionId(MyObjectBuilderType type, string subtypeName)
        {
            TypeId = type;
            SubtypeId = new MyStringHash(subtypeName);
        }

        public MyObjectBuilderType TypeId { get; }
        public MyStringHash SubtypeId { get; }
        public string SubtypeName => SubtypeId.String;

        public static bool operator ==(MyDefinitionId a, MyDefinitionId b) => a.Equals(b);
        public static bool operator !=(MyDefinitionId a, MyDefinitionId b) => !a.Equals(b);
        public bool Equals(MyDefinitionId other) => TypeId == other.TypeId && SubtypeId.Equals(other.SubtypeId);
        public override bool Equals(object obj) => obj is MyDefinitionId other && Equals(other);
        public override int GetHashCode() => TypeId.GetHashCode() ^ SubtypeId.GetHashCode();
        public override string ToString() => TypeId + "/" + SubtypeName;
    }

    public class MyDefinitionBase
    {
        public MyDefinitionId Id { get; set; }
        public bool Public { get; set; } = true;
    }

    public enum MyRelationsBetweenPlayerAndBlock
    {
        NoOwnership,
        Owner,
        FactionShare,
        Enemies
    }

    public class MyObjectBuilder_PhysicalObject : MyObjectBuilder_Base
    {
    }

    public class MyObjectBuilder_BlockItem : MyObjectBuilder_PhysicalObject
    {
        public MyDefinitionId BlockDefId;
    }

    public class MyObjectBuilder_InventoryItem
    {
        public MyFixedPoint Amount;
        public MyObjectBuilder_PhysicalObject PhysicalContent;
    }
}

namespace VRage.Game.Components
{
    public class MyPositionComponentBase
    {
        private readonly MyEntity m_entity;

        public MyPositionComponentBase(MyEntity entity)
        {
            m_entity = entity;
        }

        public Vector3D GetPosition() => m_entity.WorldMatrix.Translation;
    }
}

namespace VRage.Game.Entity
{
    public class MyEntity
    {
        private static long s_lastId = 1000;

        public MyEntity()
        {
            EntityId = System.Threading.Interlocked.Increment(ref s_lastId);
            PositionComp = new MyPositionComponentBase(this);
        }

        public long EntityId { get; set; }
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public MatrixD WorldMatrix;
        public MyPositionComponentBase PositionComp { get; }
        public MyInventory Inventory { get; set; }

        public MyInventory GetInventory() => Inventory;
    }
}

namespace VRage.Game.ModAPI
{
    public enum MyPromoteLevel
    {
        None,
        Scripter,
        Moderator,
        SpaceMaster,
        Admin,
        Owner
    }

    public interface IMySession
    {
    }

    public interface IMyPlayer
    {
        ulong SteamUserId { get; }
        bool IsBot { get; }
    }

    public interface IMyPlayerCollection
    {
        void GetPlayers(List<IMyPlayer> players);
    }

    public interface IMyCubeGrid
    {
        List<long> BigOwners { get; }
    }

    public interface IMyCubeBlock
    {
        IMyCubeGrid CubeGrid { get; }
        long OwnerId { get; }
    }

    public interface IMySlimBlock
    {
        long OwnerId { get; }
        long BuiltBy { get; }
        IMyCubeGrid CubeGrid { get; }
        MyDefinitionBase BlockDefinition { get; }
    }

    public interface IMyInventory
    {
        bool CanItemsBeAdded(MyFixedPoint amount, MyDefinitionId id);
        void AddItems(MyFixedPoint amount, MyObjectBuilder_PhysicalObject item);
    }
}

namespace VRage.Game.ModAPI.Interfaces
{
    public interface IMyControllableEntity
    {
        MyEntity Entity { get; }
    }
}

// Namespaces that src/ names in a using and of which it uses no type.
namespace VRage.ModAPI { public class VRageModApiMarker { } }
namespace VRage.Serialization { public class VRageSerializationMarker { } }
namespace VRage.Library { public class VRageLibraryMarker { } }
namespace VRage.ObjectBuilder { public class VRageObjectBuilderMarker { } }
namespace VRage.Game.Definitions { public class VRageGameDefinitionsMarker { } }
namespace VRage.Game.Definitions.SessionComponents { public class VRageGameDefinitionsSessionComponentsMarker { } }
namespace VRage.Game.SessionComponents { public class VRageGameSessionComponentsMarker { } }
namespace VRage.Game.Entity.UseObject { public class VRageGameEntityUseObjectMarker { } }
namespace VRage.Game.ModAPI.Ingame { public class VRageGameModApiIngameMarker { } }
namespace VRage.Game.ModAPI.Ingame.Utilities { public class VRageGameModApiIngameUtilitiesMarker { } }
