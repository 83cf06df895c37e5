/*
 * Lightweight handle that pairs a tile id with its owning Tiling and holds no data of its own:
 * every property and neighbour query forwards to that tiling. Tile data fields are indexed by the
 * id, so they must have been created for the same tiling. Two tiles are equal only when their
 * tilings are equal and their ids match, so the same id in a parent and in a subtiling gives
 * different tiles.
 */
using System;
using System.Collections.Generic;

namespace Riverheim.Util.Tilings
{
    public readonly struct Tile : IEquatable<Tile>
    {
        internal Tile(int id, Tiling tiling)
        {
            this.Id = id;
            this.Tiling = tiling;
        }

        public int Id { get; }

        public Tiling Tiling { get; }

        public Rfloat2 Center => Tiling.GetCenter(Id);

        public double Area => Tiling.GetArea(Id);

        public int HopsToBounds => Tiling.GetHopsToBounds(Id);

        public IEnumerable<Tile> GetNeighbors()
            => Tiling.GetNeighbors(Id);

        /// <summary>
        /// Excludes the tile itself, so hops 1 gives the direct neighbours.
        /// </summary>
        public IEnumerable<Tile> GetNeighbors(int hops)
            => Tiling.GetNeighbors(Id, hops);

        public IEnumerable<Tile> GetNeighbors(int hops, Predicate<Tile> predicate)
            => Tiling.GetNeighbors(Id, hops, predicate);

        /// Retrieve data from a tile data field. Just defines an extension point,
        /// so that we can easily add indexers later on.
        public T Data<T>(TileData<T> data) => data[this];

        /// Retrieve a mutable data from a tile data field. Just defines an extension point,
        /// so that we can easily add indexers later on.
        public ref T Data<T>(MutableTileData<T> data) => ref data[this];

        /// <summary>
        /// Tiling does not override Equals, so this compares tiling references.
        /// </summary>
        public static bool operator==(Tile lhs, Tile rhs)
            => lhs.Tiling.Equals(rhs.Tiling) && lhs.Id.Equals(rhs.Id);

        public static bool operator!=(Tile lhs, Tile rhs)
            => !(lhs == rhs);

        public bool Equals(Tile other) => this == other;

        public override bool Equals(object obj)
            => obj is Tile tile && Equals(tile);

        /// <summary>
        /// Hashes the same two fields that equality compares.
        /// </summary>
        public override int GetHashCode()
            => HashCode.Combine(Id, Tiling);

        public override string ToString()
            => $"Tile {{ id = {Id}, center = {Center}, hopsToBounds = {HopsToBounds} }}";
    }
}
