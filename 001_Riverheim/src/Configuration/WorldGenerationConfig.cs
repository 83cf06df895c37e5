using System;
using Riverheim.Pipeline;
using Riverheim.Rendering;

namespace Riverheim.Configuration
{
	/// <summary>
	/// The whole configuration of a world, as a preset gives it; the pipeline unpacks its fields.
	/// </summary>
	[Serializable]
	[CompositeConfig]
	public record WorldGenerationConfig
	{
		public CommonConfig common;
		public World.WorldConfig world = null!;
		public RenderingConfig rendering = null!;
	}
}
