/*
 * Groups the per-region settings for every height stage, one entry for each stage's Config struct,
 * so that one record carries all height tuning.
 */
using System;
using Riverheim.Pipeline;
using Riverheim.World.Height.Mountains;

namespace Riverheim.World.Height;

#pragma warning disable CS1591

[Serializable][CompositeConfig]
public record HeightConfig
{
	public RoughnessAnalyzer.Config roughnessAnalysis;
	public RegionalConfig<FlatlandsStage.Config> flatlands;
	public RegionalConfig<LakeStage.Config> lakes;
	
	/// <summary>
	/// The boundary stage turns its height targets into spread distances through the inverse of the
	/// shaping curves, so changing shaping also moves the boundary seeds.
	/// </summary>
	public RegionalConfig<DifferentialHeightBoundaryStage.Config> boundary;
	public RegionalConfig<DifferentialHeightStage.Config> incline;
	public RegionalConfig<HeightShapingStage.Config> shaping;
	public RegionalConfig<MountainEdgeProximityStage.Config> mountainEdgeProximity;
	public RegionalConfig<MountainQualityStage.Config> mountainQuality;
	public RegionalConfig<HeightSettlementStage.Config> settlement;
}
