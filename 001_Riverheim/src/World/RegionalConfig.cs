/*
 * Holds one value per region and returns it by lane number, which is cast to Region; an
 * unrecognised lane yields default.
 */
using System;
using System.Collections.Generic;
using Riverheim.Pipeline;

namespace Riverheim.World {
[Serializable]
public struct RegionalConfig<T> : ILaneConfig<T>, ILaneConfig {
	public T main;
	public T southPole;
	public T northPole;

	/// <summary>
	/// This explicit interface form boxes the value for untyped callers.
	/// </summary>
	object ILaneConfig.Get(int lane) {
		return Get((Region)lane);
	}

	public T Get(int lane) {
		return Get((Region)lane);
	}

	public T Get(Region region) {
		return region switch {
			Region.Main => main,
			Region.SouthPole => southPole,
			Region.NorthPole => northPole,
			_ => default!
		};
	}

	public IEnumerable<(Region, T)> All() {
		yield return (Region.Main, main);
		yield return (Region.SouthPole, southPole);
		yield return (Region.NorthPole, northPole);
	}
}
}
