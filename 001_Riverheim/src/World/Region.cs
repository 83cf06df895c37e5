namespace Riverheim.World {
// The lanes of the "Region" forking dimension: the lane index is the enum value.
public enum Region {
	Main,
	SouthPole,
	NorthPole
}
}
