namespace Riverheim.Util.Splines {
    /// <summary>
    /// A piecewise curve of SegmentCount segments, evaluated at a progress along the whole curve,
    /// with its first and second derivative.
    /// </summary>
    public interface ISplineImpl {
        int SegmentCount { get; }
        Rfloat2 EvaluatePosition(in PolylineProgress pos);
        Rfloat2 EvaluateTangent(in PolylineProgress pos);
        Rfloat2 EvaluateAcceleration(in PolylineProgress pos);
    }
}
