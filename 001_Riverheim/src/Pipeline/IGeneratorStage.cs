namespace Riverheim.Pipeline
{

// A stage of the pipeline: Registry finds its [Producer] ids, [Resource]/[Config]/[Random]/[Lane] fields,
// and calls Compute by reflection once all its inputs are ready.
public interface IGeneratorStage<T>
{
	T Compute();
}

}
