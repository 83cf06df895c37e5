/*
 * Publishes a RoughnessAnalyzer built from the stage config; unlike the region stages it has no
 * Fork attribute.
 */
using Riverheim.Pipeline;

namespace Riverheim.World.Height;

[Producer(OUTPUT)]
public class RoughnessAnalyzerStage: IGeneratorStage<RoughnessAnalyzer> {
  public const string OUTPUT = "Heights/RoughnessAnalyzer";

  [Config]
  public RoughnessAnalyzer.Config config;

  public RoughnessAnalyzer Compute () {
    return new(config);
  }
} // RoughnessAnalyzerStage
