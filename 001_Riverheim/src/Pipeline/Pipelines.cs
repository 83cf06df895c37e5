namespace Riverheim.Pipeline
{

public static class Pipelines
{
	// the forking dimension of the regions (RegionStage.FORK_DIMENSION)
	public const string REGION = "Region";
}

}
