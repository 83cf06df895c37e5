namespace Riverheim.Util {
    /// <summary>
    /// Which end of a heap is popped first: the smallest key or the largest.
    /// </summary>
    public enum HeapType {
        Min,
        Max,
    }
}
