using System;

namespace Riverheim
{
	/// <summary>
	/// Settings that many stages share: the world's radius, the spacing of its tiles, the height
	/// where mountains start and the depth of the ocean.
	/// </summary>
	[Serializable]
	public struct CommonConfig
	{
		public double worldSize;
		public double tileSpacing;
		public double mountainHeight;
		public double oceanDepth;
		public double startingAreaRadius;
	}
}
