namespace Riverheim.Pipeline
{

// A config that holds one value per lane of a forking dimension; [LaneConfig] fields get Get(lane).
public interface ILaneConfig
{
	object Get(int lane);
}

public interface ILaneConfig<T>
{
	T Get(int lane);
}

}
